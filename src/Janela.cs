using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DrataVo
{
	// A janela do patcher: status, barra de progresso, log, avisos do servidor
	// e o botao Jogar. O trabalho roda numa thread; Log e Progresso voltam pra
	// thread da janela.
	public class Janela : Form
	{
		public int Codigo; // codigo de saida: 0 ou o da FalhaPatcher
		private readonly Fluxo fluxo;
		private readonly string exe;
		private readonly string[] args;
		private readonly Label status = new Label { Dock = DockStyle.Top, Height = 24, Text = "Conectando..." };
		private readonly ProgressBar barra = new ProgressBar { Dock = DockStyle.Top, Maximum = 1000 };
		private readonly LinkLabel avisos = new LinkLabel { Dock = DockStyle.Top, Height = 24, Visible = false };
		private readonly TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
		private readonly Button jogar = new Button { Dock = DockStyle.Bottom, Height = 40, Text = "Jogar", Enabled = false };

		public Janela(Fluxo fluxo, string exe, string[] args)
		{
			this.fluxo = fluxo;
			this.exe = exe;
			this.args = args;
			Text = fluxo.Cfg.Title;
			ClientSize = new Size(640, 420);
			Controls.AddRange(new Control[] { log, avisos, barra, status, jogar });
			fluxo.Log = s => NaJanela(() => log.AppendText(s + Environment.NewLine));
			// as threads do cliente base avisam a cada 64 KiB: so o ultimo aviso vai pra janela
			fluxo.Progresso = (p, s) =>
			{
				progresso = Tuple.Create(p, s);
				if (Interlocked.Exchange(ref progressoPendente, 1) == 0) NaJanela(MostrarProgresso);
			};
			avisos.LinkClicked += (o, e) =>
			{
				try { Process.Start(avisos.Text); }
				catch (Exception ex) { fluxo.Log("não consegui abrir " + avisos.Text + ": " + ex.Message); }
			};
			jogar.Click += Jogar;
			Shown += (o, e) => new Thread(Rodar) { IsBackground = true, Name = "dratavo" }.Start();
		}

		private Tuple<double, string> progresso;
		private int progressoPendente;

		private void MostrarProgresso()
		{
			Interlocked.Exchange(ref progressoPendente, 0);
			Tuple<double, string> p = progresso;
			barra.Value = Math.Max(0, Math.Min(1000, (int)(p.Item1 * 1000)));
			status.Text = p.Item2;
		}

		// a janela fechada no meio do trabalho nao tem mais a quem mostrar
		private void NaJanela(Action a)
		{
			if (!InvokeRequired) a();
			else try { BeginInvoke(a); } catch (InvalidOperationException) { }
		}

		private void Rodar()
		{
			try
			{
				fluxo.Log("dratavo " + Programa.Versao + "; configuração " + fluxo.Cfg.Origem);
				MainIni m = fluxo.CarregarMain();
				if (m.Avisos.Length > 0) NaJanela(() => { avisos.Text = m.Avisos; avisos.Visible = true; });
				if (Fluxo.AtualizarPatcher(fluxo.Fonte, m, exe, fluxo.Log) == Fluxo.Atualizacao.Atualizado)
				{
					// o exe novo recomeca com os mesmos argumentos
					Process.Start(new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
					NaJanela(Close);
					return;
				}
				fluxo.InstalarBase(exe);
				fluxo.Aplicar(m, exe);
				NaJanela(() => jogar.Enabled = true);
			}
			catch (Exception e) { Falhou(e); }
		}

		// FalhaPatcher sai com o seu codigo; qualquer outra excecao, com Erro
		private void Falhou(Exception e)
		{
			string msg = e.Message;
			Codigo = (e as FalhaPatcher)?.Codigo ?? FalhaPatcher.Erro;
			fluxo.Log("ERRO: " + msg);
			NaJanela(() =>
			{
				status.Text = "Erro: a atualização parou.";
				MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			});
		}

		private void Jogar(object o, EventArgs e)
		{
			try
			{
				fluxo.Jogar();
				Close();
			}
			catch (Exception ex) { Falhou(ex); }
		}
	}
}
