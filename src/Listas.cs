/*
 * Parses two line-based lists: numbered patch entries, and SHA-256 sums keyed by path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrataVo
{
	public static class Listas
	{
		// 'N<espaco>caminho'; '//' comenta
		public static List<KeyValuePair<int, string>> Plist(string texto)
		{
			var saida = new List<KeyValuePair<int, string>>();
			foreach (string crua in texto.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
			{
				string l = crua.Trim();
				if (l.Length == 0 || l.StartsWith("//")) continue;
				string[] p = l.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
				int n;
				// Lines whose first token is not an integer are skipped silently, and duplicate
				// numbers are kept.
				if (p.Length == 2 && int.TryParse(p[0], out n)) saida.Add(new KeyValuePair<int, string>(n, p[1].Trim()));
			}
			// OrderBy is stable, so "10 a" written before "2 b" comes out as 2 then 10, and equal
			// numbers keep their file order.
			return saida.OrderBy(x => x.Key).ToList(); // ordem numerica
		}

		// 'sha256sum': '<64 hex> *<caminho>'; caminho sem distincao de maiusculas
		public static Dictionary<string, string> Somas(string texto)
		{
			var saida = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string crua in texto.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
			{
				string l = crua.Trim();
				if (l.Length == 0 || l[0] == '#') continue;
				string[] p = l.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
				// Only the length is checked, not that the sum is hex; the '*' binary marker is
				// stripped, and a repeated path keeps its last sum.
				if (p.Length == 2 && p[0].Length == 64) saida[p[1].Trim().TrimStart('*')] = p[0].ToLowerInvariant();
			}
			return saida;
		}
	}
}
