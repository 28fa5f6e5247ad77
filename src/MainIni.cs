/*
 * Reads the server's main.ini into typed fields, falling back to defaults for missing keys.
 */
using System;

namespace DrataVo
{
	public class MainIni
	{
		public bool Allow = true;
		public string PolicyMsg = "", FileUrl = "";
		public string Versao = ""; // secao [Main]
		public string PatchList = "plist.txt", SumsList = "sums.txt", PatcherSum = "";
		public string PatcherPath = "", PatcherVersion = "";
		public string Avisos = ""; // [Avisos] Pagina

		public static MainIni Ler(string texto)
		{
			Ini ini = Ini.Ler(texto);
			// Only "0", "false" or "nao", in any case, disable; any other value, including an
			// empty one, allows.
			string allow = ini.Valor("Main", "allow", "1").ToLowerInvariant();
			return new MainIni
			{
				Allow = allow != "0" && allow != "false" && allow != "nao",
				PolicyMsg = ini.Valor("Main", "policy_msg"),
				FileUrl = ini.Valor("Main", "file_url"),
				Versao = ini.Valor("Main", "Versao"),
				PatchList = ini.Valor("Patch", "PatchList", "plist.txt"),
				SumsList = ini.Valor("Patch", "SumsList", "sums.txt"),
				PatcherSum = ini.Valor("Patch", "PatcherSum").ToLowerInvariant(),
				PatcherPath = ini.Valor("Patch", "PatcherPath"),
				PatcherVersion = ini.Valor("Patch", "PatcherVersion"),
				Avisos = ini.Valor("Avisos", "Pagina"),
			};
		}
	}
}
