using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

namespace DrataVo
{
	public class ItemBase
	{
		public string Sha256;
		public string Caminho;
		public long Tamanho;
	}

	// Cliente base: baixa arquivo por arquivo o que o base.txt do servidor lista e
	// confere tamanho e SHA256 de cada um. O que ja esta na pasta nao se baixa;
	// downloads interrompidos ficam em .mzpart e sao retomados.
	public static class InstaladorBase
	{
		public const string Manifesto = "base.txt";
		public const string Parcial = ".mzpart"; // download em andamento, retomavel

		/// <summary>
		/// Each line is 64-char hash, tab, size, tab, path. Only the hash length is checked. The
		/// hash is stored lower case and compared as is after the download.
		/// </summary>
		public static List<ItemBase> LerManifesto(string texto)
		{
			var itens = new List<ItemBase>();
			var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string linha in texto.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
			{
				string s = linha.Trim();
				if (s.Length == 0 || s[0] == '#') continue;
				string[] p = s.Split('\t');
				long tam;
				if (p.Length != 3 || p[0].Length != 64 || !long.TryParse(p[1], out tam) || tam < 0)
					throw new InvalidDataException("base.txt: linha invalida: " + s);
				string cam = Fonte.ConferirCaminho(p[2]);
				// Duplicates are detected ignoring case and treating '/' and '\' as the same.
				if (!vistos.Add(cam.Replace('/', '\\')))
					throw new InvalidDataException("base.txt: caminho repetido: " + cam);
				itens.Add(new ItemBase { Sha256 = p[0].ToLowerInvariant(), Tamanho = tam, Caminho = cam });
			}
			if (itens.Count == 0) throw new InvalidDataException("base.txt: vazio");
			return itens;
		}

		public class Situacao
		{
			public int Total, Presentes, Faltando, TamanhoDiferente;
			public long BytesFaltando, BytesJaBaixados;
			public List<ItemBase> Pendentes = new List<ItemBase>();
			public List<string> Diferentes = new List<string>();
			public string Resumo
			{
				get
				{
					return string.Format("cliente base: {0} arquivos no base.txt, {1} presentes, {2} faltando",
							Total, Presentes, Faltando)
						+ (BytesFaltando > 0 ? string.Format(" ({0:0.0} MB", BytesFaltando / 1048576.0)
							+ (BytesJaBaixados > 0 ? string.Format(", {0:0.0} MB ja baixados a retomar", BytesJaBaixados / 1048576.0) : "")
							+ ")" : "")
						+ (TamanhoDiferente > 0 ? string.Format(", {0} com tamanho diferente do base.txt", TamanhoDiferente) : "");
				}
			}
		}

		public static Situacao Conferir(List<ItemBase> itens, string pasta)
		{
			var s = new Situacao { Total = itens.Count };
			foreach (ItemBase it in itens)
			{
				string fisico = Nomes.CaminhoSeguro(pasta, it.Caminho);
				if (File.Exists(fisico))
				{
					s.Presentes++;
					// A present file with the wrong size is only reported; it is not added to
					// Pendentes and is not downloaded again.
					if (new FileInfo(fisico).Length != it.Tamanho) { s.TamanhoDiferente++; s.Diferentes.Add(it.Caminho); }
					continue;
				}
				s.Faltando++;
				s.BytesFaltando += it.Tamanho;
				s.Pendentes.Add(it);
				string parcial = fisico + Parcial;
				// The partial is counted only up to the expected size, because Baixar discards a
				// larger one.
				if (File.Exists(parcial)) s.BytesJaBaixados += Math.Min(new FileInfo(parcial).Length, it.Tamanho);
			}
			return s;
		}

		public const int Paralelo = 4; // downloads simultaneos
		private const long Margem = 256L << 20; // espaco a manter livre alem do tamanho dos arquivos

		// Baixa em varias threads, os maiores arquivos primeiro.
		// progresso(bytes baixados, bytes a baixar no total, arquivos feitos,
		// arquivos no total).
		public static int Instalar(Fonte fonte, Situacao sit, string pasta, Action<string> log,
			Action<long, long, int, int> progresso, string[] proibidos, int paralelo = Paralelo)
		{
			// With nothing pending, neither the forbidden names nor the free space are checked.
			if (sit.Pendentes.Count == 0) return 0;
			// Nada pode ser gravado por cima dos arquivos proibidos; conferido antes
			// do espaco livre, para apontar a causa certa quando forem as duas coisas.
			foreach (ItemBase it in sit.Pendentes)
				if (proibidos.Any(p => string.Equals(p, it.Caminho.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase)))
					throw new FalhaPatcher(FalhaPatcher.ServidorRecusou, "base.txt: o cliente base quer gravar " + it.Caminho + "; recusado");
			// Espaco livre: acabar no meio seria o pior desfecho. -1 = desconhecido:
			// arrisca e confia no erro de IO.
			Directory.CreateDirectory(pasta);
			string disco = Path.GetPathRoot(Path.GetFullPath(pasta));
			long livre = -1;
			try { livre = new DriveInfo(disco).AvailableFreeSpace; }
			catch (ArgumentException) { }
			catch (IOException) { }
			// Example: 3 GB missing, with 1 GB already in partials, plus 256 MB margin requires
			// 2.25 GB free.
			long necessario = sit.BytesFaltando - sit.BytesJaBaixados + Margem;
			if (livre >= 0 && livre < necessario)
				throw new FalhaPatcher(FalhaPatcher.Erro, string.Format("faltam {0:0.0} GB livres em {1} para o cliente base ", (necessario - livre) / 1073741824.0, disco)
					+ string.Format("({0:0.0} GB a baixar, {1:0.0} GB livres)", sit.BytesFaltando / 1073741824.0, livre / 1073741824.0));
			var fila = new Queue<ItemBase>(sit.Pendentes.OrderByDescending(x => x.Tamanho)); // os maiores primeiro
			long feitos = 0, total = sit.BytesFaltando;
			int arquivos = 0, totalArquivos = sit.Pendentes.Count;
			Exception erro = null;
			var trava = new object();
			// Lets downloads in progress stop early once any thread has failed.
			Func<bool> parar = () => { lock (trava) { return erro != null; } };
			Action<long> avancou = n =>
			{
				long d = Interlocked.Add(ref feitos, n);
				progresso?.Invoke(d, total, Volatile.Read(ref arquivos), totalArquivos);
			};
			var threads = new List<Thread>();
			// Pendentes is not empty here, so between 1 and paralelo threads are started, never
			// more than there are files.
			for (int i = 0; i < Math.Max(1, Math.Min(paralelo, totalArquivos)); i++)
			{
				Thread t = new Thread(() =>
				{
					while (true)
					{
						ItemBase it;
						lock (trava)
						{
							if (erro != null || fila.Count == 0) break;
							it = fila.Dequeue();
						}
						try
						{
							Baixar(fonte, it, pasta, avancou, parar);
							int n = Interlocked.Increment(ref arquivos);
							// 8 << 20 is 8 MiB; only files of at least that size are logged.
							if (it.Tamanho >= (8 << 20)) log?.Invoke(string.Format("base: {0} ({1:0.0} MB) ok", it.Caminho, it.Tamanho / 1048576.0));
							progresso?.Invoke(Volatile.Read(ref feitos), total, n, totalArquivos);
						}
						catch (OperationCanceledException) { break; }
						catch (Exception ex)
						{
							// Only the first error is kept; errors from other threads are dropped.
							lock (trava) if (erro == null) erro = ex;
							break;
						}
					}
				}) { IsBackground = true, Name = "base-" + i };
				threads.Add(t);
				t.Start();
			}
			foreach (Thread t in threads) t.Join();
			if (erro != null)
			{
				if (erro is FalhaPatcher || erro is IOException || erro is InvalidDataException || erro is UnauthorizedAccessException)
				{
					// erros esperados viram FalhaPatcher com o andamento do lote
					FalhaPatcher fp = erro as FalhaPatcher;
					throw new FalhaPatcher(fp != null ? fp.Codigo : FalhaPatcher.Erro,
						string.Format("cliente base: {0}\r\n({1} de {2} arquivos baixados; abra de novo para continuar de onde parou)",
							erro.Message, Volatile.Read(ref arquivos), totalArquivos));
				}
				throw erro;
			}
			// The number of files downloaded, not bytes.
			return arquivos;
		}

		/// <summary>
		/// Order matters: resume the partial, download the rest, check size, check SHA256, and only
		/// then move the file into place. A file that fails a check never gets its final name.
		/// </summary>
		private static void Baixar(Fonte fonte, ItemBase it, string pasta, Action<long> avancou, Func<bool> parar)
		{
			string fisico = Nomes.CaminhoSeguro(pasta, it.Caminho);
			string parcial = fisico + Parcial;
			Directory.CreateDirectory(Path.GetDirectoryName(fisico));
			long feitosAqui = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
			if (feitosAqui > it.Tamanho) { File.Delete(parcial); feitosAqui = 0; } // parcial de um base.txt de outro tamanho
			if (feitosAqui > 0) avancou(feitosAqui); // a barra parte do que ja esta em disco, nao do zero
			if (feitosAqui < it.Tamanho) fonte.BaixarParaArquivo(it.Caminho, parcial, it.Tamanho, avancou, parar);
			else if (!File.Exists(parcial)) File.WriteAllBytes(parcial, new byte[0]); // arquivo vazio no servidor
			long t = new FileInfo(parcial).Length;
			// The partial is deleted on a size mismatch, so the next run starts this file from
			// zero.
			if (t != it.Tamanho) { File.Delete(parcial); throw new InvalidDataException(string.Format("{0}: baixei {1} bytes, o base.txt diz {2}", it.Caminho, t, it.Tamanho)); }
			string sha = Zlib.Sha256Arquivo(parcial);
			if (sha != it.Sha256)
			{
				File.Delete(parcial);
				// o arquivo chegou inteiro e com o conteudo errado
				throw new FalhaPatcher(FalhaPatcher.ServidorRecusou, it.Caminho + ": SHA256 " + sha + " diferente do base.txt (" + it.Sha256 + "); download corrompido?");
			}
			if (File.Exists(fisico)) { File.Delete(parcial); return; } // outra thread/execucao pegou na frente
			Arquivos.Trocar(parcial, fisico);
		}
	}
}
