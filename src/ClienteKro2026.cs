using System;
using System.Collections.Generic;
using System.IO;

namespace DrataVo
{
	// O cliente kRO oficial de 2026-02-19 sobre o qual o patch e aplicado: o
	// executavel e conferido por tamanho e SHA256, os GRFs por tamanho.
	public static class ClienteKro2026
	{
		public const string ExeOriginal = "Ragexe-2026-02-19_unpacked.exe";
		public const string ExeSha256 = "3e0e0d105ed32014a82feb79ad083fe406158a246302b5f661fd551f4b64db05";
		/// <summary>
		/// The size check comes first, so a file of the wrong size is never hashed.
		/// </summary>
		public const long ExeTamanho = 16750080;

		public const string OndeBaixar = "O dratavo aplica o ValmenexRO por cima do cliente kRO oficial de 2026-02-19, que você precisa ter: o ValmenexRO não distribui arquivos da Gravity. É o pacote completo do cliente coreano dessa data (a pasta \"Feb-Client-CLEAN\", com data.grf, new.grf e Ragexe-2026-02-19_unpacked.exe). O cliente que o instalador do kRO baixa hoje é de outra data e não serve. Instale esse pacote, coloque o dratavo.exe dentro da pasta dele e abra de novo. A página Download do site do ValmenexRO tem os passos.";

		public static readonly KeyValuePair<string, long>[] Grfs =
		{
			new KeyValuePair<string, long>("data.grf", 4593835359L),
			new KeyValuePair<string, long>("new.grf", 48094746L),
		};

		// o executavel e os GRFs originais nao podem ser sobrescritos
		public static bool Protegido(string nome)
		{
			// Only names at the folder root match, so "sub\data.grf" is not protected. Grfs keys
			// must be lower case because they are compared without lowering.
			string n = nome.Replace('/', '\\').ToLowerInvariant();
			if (n == ExeOriginal.ToLowerInvariant()) return true;
			foreach (KeyValuePair<string, long> g in Grfs)
				if (n == g.Key) return true;
			return false;
		}

		// lista do que falta ou difere do original; vazia = cliente certo
		public static List<string> Conferir(string pasta)
		{
			var problemas = new List<string>();
			// A missing folder yields only this one problem.
			if (!Directory.Exists(pasta))
			{
				problemas.Add("a pasta " + pasta + " não existe");
				return problemas;
			}
			string exe = Path.Combine(pasta, ExeOriginal);
			if (!File.Exists(exe)) problemas.Add("falta " + ExeOriginal);
			else if (new FileInfo(exe).Length != ExeTamanho || Zlib.Sha256Arquivo(exe) != ExeSha256)
				problemas.Add(ExeOriginal + " não é o original de 2026-02-19 (SHA256 diferente)");
			// The GRFs are checked by size only, never by hash.
			foreach (KeyValuePair<string, long> g in Grfs)
			{
				string caminho = Path.Combine(pasta, g.Key);
				if (!File.Exists(caminho)) problemas.Add("falta " + g.Key);
				else if (new FileInfo(caminho).Length != g.Value)
					problemas.Add(string.Format("{0} com {1} bytes, o original tem {2}", g.Key, new FileInfo(caminho).Length, g.Value));
			}
			return problemas;
		}
	}
}
