using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DrataVo
{
	// Aplica as entradas de um .thor no cliente: dentro de um GRF (o alvo do
	// patch ou o GRF padrao) ou direto na pasta. Uma entrada 'data.integrity'
	// traz a lista de CRC32 conferida depois da aplicacao.
	public static class Aplicador
	{
		/// <summary>
		/// Applies the entries in the order they appear in the .thor and returns one line per
		/// action. In GRF mode the GRF is rewritten only once, after every entry has been
		/// processed.
		/// </summary>
		public static List<string> Aplicar(ArquivoThor t, string pasta, string grfPadrao, Action<string> log = null)
		{
			var feitos = new List<string>();
			byte[] integridade = null;
			if (t.ParaGrf)
			{
				string grf = string.IsNullOrEmpty(t.Alvo) ? grfPadrao : t.Alvo;
				// Patch para GRF sem GRF alvo e sem GRF padrao: recusa, nao adivinha.
				if (string.IsNullOrEmpty(grf))
				{
					throw new InvalidDataException("patch para GRF sem GRF alvo e sem GRF padrao");
				}
				// o GRF tem de ficar dentro da pasta do cliente
				string gpath = Nomes.CaminhoSeguro(pasta, grf);
				// A GRF that does not exist yet starts empty, so the patch creates it.
				List<ItemGrf> itens = File.Exists(gpath) ? Grf.Ler(gpath) : new List<ItemGrf>();
				var pos = new Dictionary<string, int>(StringComparer.Ordinal);
				// Maps each name key to its index. If a name is repeated in the existing GRF, the
				// last index wins.
				for (int i = 0; i < itens.Count; i++) pos[Nomes.Chave(itens[i].Nome)] = i;
				foreach (EntradaThor e in t.Entradas)
				{
					// The integrity entry is matched ignoring case and is never written into the
					// GRF. If there are several, only the last one is kept.
					if (e.Nome.ToLowerInvariant() == "data.integrity")
					{
						integridade = e.Dados();
						continue;
					}
					// The returned path is discarded; this call is made only for the check it
					// performs.
					Nomes.CaminhoSeguro(pasta, e.Nome); // nome com '..' nao entra no GRF
					string chave = Nomes.Chave(e.NomeBytes);
					bool existe = pos.TryGetValue(chave, out var ip);
					if (e.Remover)
					{
						// The slot is set to null instead of being removed so the indices stored
						// in pos stay valid. The nulls are filtered out before writing.
						if (existe) { itens[ip] = null; pos.Remove(chave); }
						feitos.Add("remove " + grf + ":" + e.Nome);
						continue;
					}
					e.Dados(); // materializa o conteudo antes de regravar o GRF
					var item = new ItemGrf { Nome = e.NomeBytes, Tamanho = e.Tamanho, TamanhoComp = e.TamanhoComp, Buffer = e.Fonte, Offset = e.Offset };
					// New entries are indexed too, so a later entry with the same key in the same
					// .thor replaces this one.
					if (!existe) { pos[chave] = itens.Count; itens.Add(item); } else itens[ip] = item;
					feitos.Add("grf " + grf + ":" + e.Nome);
				}
				itens = itens.Where(x => x != null).ToList();
				Grf.Escrever(gpath, itens);
				if (log != null) log(string.Format("{0} entradas em {1}", feitos.Count, grf));
				// Integrity is checked after the GRF has been rewritten. A failure throws with the
				// new GRF already on disk.
				if (integridade != null) ConferirIntegridadeGrf(integridade, gpath);
				return feitos;
			}
			// o destino de cada entrada passa pela protecao de caminho: nada sai da pasta
			List<string> alvos = t.Entradas.Select(e => Nomes.CaminhoSeguro(pasta, e.Nome)).ToList();
			for (int i = 0; i < t.Entradas.Count; i++)
			{
				EntradaThor e = t.Entradas[i];
				string dest = alvos[i];
				if (e.Nome.ToLowerInvariant() == "data.integrity") { integridade = e.Dados(); continue; }
				if (e.Remover)
				{
					if (File.Exists(dest)) File.Delete(dest);
					feitos.Add("remove " + e.Nome);
					continue;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(dest));
				Arquivos.GravarAtomico(dest, e.Dados());
				feitos.Add("grava " + e.Nome);
			}
			if (log != null) log(string.Format("{0} arquivos na pasta do cliente", feitos.Count));
			if (integridade != null) ConferirIntegridadePasta(integridade, pasta);
			return feitos;
		}

		// Linhas do integrity: 'caminho = crc32' (hex, com ou sem '0x'); '//' comenta.
		private static IEnumerable<KeyValuePair<string, uint>> Linhas(byte[] texto)
		{
			// Latin1 maps each byte to one char. All three line-ending styles are accepted.
			foreach (string linha in Nomes.Latin1.GetString(texto).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
			{
				string s = linha.Trim();
				if (s.Length == 0 || s.StartsWith("//")) continue;
				// The last '=' is the separator, so a path may itself contain '='. A line with no
				// '=' yields an empty path.
				int eq = s.LastIndexOf('=');
				string caminho = eq >= 0 ? s.Substring(0, eq).TrimEnd() : "";
				string crc = (eq >= 0 ? s.Substring(eq + 1) : s).Trim();
				if (crc.StartsWith("0x") || crc.StartsWith("0X")) crc = crc.Substring(2);
				// Non-hex text, or more than 8 hex digits, makes Convert.ToUInt32 throw.
				yield return new KeyValuePair<string, uint>(caminho, Convert.ToUInt32(crc, 16));
			}
		}

		// GRF: vale o CRC32 do conteudo descomprimido ou o do conteudo comprimido.
		public static void ConferirIntegridadeGrf(byte[] texto, string gpath)
		{
			// Re-reads the index from disk, so the check covers what was actually written.
			List<ItemGrf> itens = Grf.Ler(gpath);
			var pos = new Dictionary<string, ItemGrf>(StringComparer.Ordinal);
			foreach (ItemGrf it in itens) pos[Nomes.Chave(it.Nome)] = it;
			using (FileStream f = new FileStream(gpath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				foreach (KeyValuePair<string, uint> c in Linhas(texto))
				{
					if (!pos.TryGetValue(Nomes.Chave(Nomes.Latin1.GetBytes(c.Key)), out ItemGrf it))
						throw new InvalidDataException("integridade: " + c.Key + " nao esta no GRF");
					byte[] comp = it.Comp(f);
					uint calc = Zlib.Crc32(Zlib.Descomprimir(comp, 0, comp.Length, it.Tamanho));
					uint calcComp = Zlib.Crc32(comp);
					// The message shows the smaller of the two computed values.
					if (c.Value != calc && c.Value != calcComp)
						throw new InvalidDataException(string.Format("integridade: {0} com CRC32 {1:x8}, esperado {2:x8}", c.Key, Math.Min(calc, calcComp), c.Value));
				}
			}
		}

		// Cliente de pasta: arquivo a arquivo
		public static void ConferirIntegridadePasta(byte[] texto, string pasta)
		{
			foreach (KeyValuePair<string, uint> c in Linhas(texto))
			{
				string rel = Nomes.Decodificar(Nomes.Latin1.GetBytes(c.Key));
				// o integrity lista caminhos relativos; um '..' nele nao pode
				// ler arquivo que nao pertenca ao cliente
				uint calc = Zlib.Crc32(File.ReadAllBytes(Nomes.CaminhoSeguro(pasta, rel)));
				if (calc != c.Value)
					throw new InvalidDataException(string.Format("integridade: {0} com CRC32 {1:x8}, esperado {2:x8}", c.Key, calc, c.Value));
			}
		}
	}
}
