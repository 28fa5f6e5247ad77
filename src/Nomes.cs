using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DrataVo
{
	// Nomes de arquivo do Ragnarok: bytes em code page 949 com '\' entre pastas.
	// Latin1 leva os bytes crus dentro de uma string sem perder nenhum.
	public static class Nomes
	{
		public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		private static readonly Encoding Coreano = Encoding.GetEncoding(949);

		public static string Decodificar(byte[] nome)
		{
			return Coreano.GetString(nome);
		}

		// chave de um nome dentro do GRF: so as letras ASCII em minusculas e '/' como '\'
		public static string Chave(byte[] nome)
		{
			var k = new byte[nome.Length];
			for (int i = 0; i < nome.Length; i++)
			{
				byte b = nome[i];
				k[i] = b >= 'A' && b <= 'Z' ? (byte)(b + 32) : b == '/' ? (byte)'\\' : b;
			}
			return Latin1.GetString(k);
		}

		// caminho completo de nome dentro da pasta; '\' e '/' separam pastas (no Mono
		// '\' nao separa). Nome absoluto ou que saia da pasta: InvalidDataException.
		public static string CaminhoSeguro(string pasta, string nome)
		{
			string raiz = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			if (nome.Length == 0 || nome[0] == '\\' || nome[0] == '/' || Path.IsPathRooted(nome))
				throw new InvalidDataException("caminho absoluto recusado: " + nome);
			string full = Path.GetFullPath(Path.Combine(new[] { raiz }.Concat(nome.Split('\\', '/')).ToArray()));
			if (!full.StartsWith(raiz + Path.DirectorySeparatorChar, StringComparison.Ordinal))
				throw new InvalidDataException("caminho fora da pasta do cliente recusado: " + nome);
			return full;
		}
	}
}
