using System;
using System.IO;

namespace DrataVo
{
	// Gravacao segura: escreve ao lado e so entao troca pelo arquivo final.
	public static class Arquivos
	{
		// caminho ao lado de path que ainda nao existe (sobra de execucao quebrada nao atrapalha)
		public static string Temporario(string path)
		{
			for (int i = 0; ; i++)
			{
				string t = path + (i == 0 ? "" : "." + i) + ".tmp";
				if (!File.Exists(t)) return t;
			}
		}

		// de toma o lugar de para, substituindo-o se existir
		public static void Trocar(string de, string para)
		{
			if (File.Exists(para)) File.Replace(de, para, null);
			else File.Move(de, para);
		}

		public static void GravarAtomico(string path, byte[] dados)
		{
			string tmp = Temporario(path);
			using (FileStream f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				f.Write(dados, 0, dados.Length);
				f.Flush(true);
			}
			Trocar(tmp, path);
		}
	}
}
