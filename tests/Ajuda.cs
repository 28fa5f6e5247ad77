/*
 * Builds the fixtures the tests share: a fresh temporary folder per call, a Fluxo wired as the
 * program wires it, a loopback HTTP server over a folder, and .thor files laid out byte for byte
 * as ArquivoThor.Ler reads them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DrataVo.Testes
{
	// Pastas temporarias, o Fluxo como o Programa monta e .thor de teste.
	static class Ajuda
	{
		static readonly Encoding Cp949 = Encoding.GetEncoding(949);

		public static string Pasta(params string[] sub)
		{
			// A new GUID folder per call keeps tests apart; with sub given, '..' from the returned
			// path still stays inside that GUID folder.
			string p = Path.Combine(Path.GetTempPath(), "dratavo-teste-" + Guid.NewGuid().ToString("N"), Path.Combine(sub));
			Directory.CreateDirectory(p);
			return p;
		}

		public static string Stubs()
		{
			string p = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(p, "stubs"))) p = Path.GetDirectoryName(p);
			return Path.Combine(p, "stubs");
		}

		// ini: um dratavo.ini ao lado do exe, que sobrepoe o embutido
		public static Fluxo Fluxo(string cliente, string servidor, string ini = null)
		{
			if (ini != null) File.WriteAllText(Path.Combine(cliente, "dratavo.ini"), "[Config:Main]\n" + ini);
			return new Fluxo(Config.Carregar(cliente), cliente, new Fonte(servidor));
		}

		// servidor HTTP estatico de uma pasta em 127.0.0.1, com Range 'bytes=N-'
		public static string Http(string pasta)
		{
			// Port 0 lets the system pick a free port; stopping the listener right away frees that
			// port for HttpListener.
			var livre = new TcpListener(IPAddress.Loopback, 0);
			livre.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
			livre.Stop();
			var h = new HttpListener();
			h.Prefixes.Add(url);
			h.Start();
			new Thread(() =>
			{
				while (true)
				{
					HttpListenerContext c = h.GetContext();
					string f = Path.Combine(pasta, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'));
					if (!File.Exists(f)) c.Response.StatusCode = 404;
					else
					{
						byte[] b = File.ReadAllBytes(f);
						string r = c.Request.Headers["Range"];
						// Only the open form 'bytes=N-' is read: for 'bytes=50000-' on a
						// 200000-byte file the answer is 206, 'bytes 50000-199999/200000' and
						// 150000 body bytes.
						int de = r == null ? 0 : int.Parse(r.Substring(6).TrimEnd('-'));
						if (r != null)
						{
							c.Response.StatusCode = 206;
							c.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", de, b.Length - 1, b.Length));
						}
						c.Response.ContentLength64 = b.Length - de;
						c.Response.OutputStream.Write(b, de, b.Length - de);
					}
					c.Response.Close();
				}
			}) { IsBackground = true }.Start();
			return url;
		}

		public static byte[] Bytes(string s) { return Encoding.UTF8.GetBytes(s); }

		// .thor de varios arquivos (0x30); dados null = remover
		public static byte[] Thor(bool paraGrf, string alvo, params (string nome, byte[] dados)[] arquivos)
		{
			byte[] a = Cp949.GetBytes(alvo);
			// Header size: 24 magic bytes, the ParaGrf byte, int32 count, int16 mode, target
			// length byte, target, then int32 table size and int32 table offset; an empty target
			// gives 40, with the mode at byte 29.
			int inicio = 24 + 1 + 4 + 2 + 1 + a.Length + 8;
			var dados = new MemoryStream();
			var tabela = new BinaryWriter(new MemoryStream());
			foreach (var (nome, d) in arquivos)
			{
				byte[] n = Cp949.GetBytes(nome);
				tabela.Write((byte)n.Length);
				tabela.Write(n);
				// Flag 1 means remove and nothing follows it, because Ler reads offset and sizes
				// only when that bit is clear.
				tabela.Write((byte)(d == null ? 1 : 0));
				if (d == null) continue;
				byte[] c = Zlib.Comprimir(d);
				// Offsets are absolute in the whole file: header size plus the compressed data
				// written so far.
				tabela.Write((uint)(inicio + dados.Length));
				tabela.Write(c.Length);
				tabela.Write(d.Length);
				dados.Write(c, 0, c.Length);
			}
			byte[] t = Zlib.Comprimir(((MemoryStream)tabela.BaseStream).ToArray());
			var w = Cabecalho(paraGrf, arquivos.Length, 0x30, a);
			w.Write(t.Length);
			w.Write((int)(inicio + dados.Length));
			w.Write(dados.ToArray());
			w.Write(t);
			return ((MemoryStream)w.BaseStream).ToArray();
		}

		// .thor de um arquivo so (0x21), como o do patcher
		public static byte[] ThorUm(string nome, byte[] d)
		{
			byte[] c = Zlib.Comprimir(d), n = Cp949.GetBytes(nome);
			var w = Cabecalho(false, 1, 0x21, new byte[0]);
			// Ler skips this byte and takes Offset as the position right after the name, which is
			// where the data starts.
			w.Write((byte)0);
			w.Write(c.Length);
			w.Write(d.Length);
			w.Write((byte)n.Length);
			w.Write(n);
			w.Write(c);
			return ((MemoryStream)w.BaseStream).ToArray();
		}

		static BinaryWriter Cabecalho(bool paraGrf, int quantidade, short modo, byte[] alvo)
		{
			var w = new BinaryWriter(new MemoryStream());
			w.Write(Encoding.ASCII.GetBytes(ArquivoThor.Magic));
			w.Write((byte)(paraGrf ? 1 : 0));
			w.Write(quantidade);
			w.Write(modo);
			w.Write((byte)alvo.Length);
			w.Write(alvo);
			return w;
		}
	}
}
