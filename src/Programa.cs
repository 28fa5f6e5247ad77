/*
 * Starts the patcher: accepts either no arguments or exactly "--de PASTA" with a non-empty folder,
 * and anything else shows the usage text and exits with FalhaPatcher.Uso. It then clears the
 * previous exe, loads the config from the exe's folder and builds the Fonte. It runs the window,
 * and the exit code comes from that window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DrataVo
{
	// dratavo.exe [--de PASTA], aberto de dentro da pasta do cliente: a pasta
	// do exe e a do cliente e a do dratavo.ini que sobrepoe o embutido.
	public static class Programa
	{
		public const string Versao = "1.0.0";
		public const string Uso = "uso: dratavo.exe [--de PASTA]\r\n\r\nColoque o dratavo.exe dentro da pasta do cliente e abra-o. " +
			"--de PASTA lê os arquivos do servidor de uma pasta local em vez da RootURL do dratavo.ini.";

		[STAThread]
		static int Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			string de = null;
			if (args.Length == 2 && args[0] == "--de" && args[1].Length > 0) de = args[1];
			else if (args.Length != 0)
			{
				MessageBox.Show(Uso, "dratavo", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return FalhaPatcher.Uso;
			}
			string exe = Assembly.GetEntryAssembly().Location;
			string pasta = Path.GetDirectoryName(exe);
			Fluxo.LimparOld(exe);
			Config cfg = Config.Carregar(pasta);
			Fonte fonte;
			// A local folder given with --de takes precedence over RootURL; an ArgumentException
			// from Fonte is reported as a usage error.
			try { fonte = new Fonte(de ?? cfg.RootURL); }
			catch (ArgumentException e)
			{
				MessageBox.Show(e.Message + "\r\n\r\n" + Uso, cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return FalhaPatcher.Uso;
			}
			var janela = new Janela(new Fluxo(cfg, pasta, fonte), exe, args);
			Application.Run(janela);
			// Stays 0 unless Falhou stored a failure code while the window ran.
			return janela.Codigo;
		}
	}
}
