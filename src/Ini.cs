/*
 * Parses a small INI text into case-insensitive sections, builds the patcher configuration from
 * it, and keeps the JSON state saved between runs. Config.Carregar parses the embedded dratavo.ini
 * first, then merges a dratavo.ini next to the executable into the same Ini object. File keys
 * therefore override embedded ones key by key, and any key that is still missing falls back to the
 * default given to Valor. Estado.Ler loads the state file and Gravar stamps the local time before
 * handing the bytes to Arquivos.GravarAtomico.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace DrataVo
{
	// INI de poucas chaves: secoes [nome], chave=valor, '#'/';' de comentario.
	// O dratavo.ini vai embutido no executavel e pode ser sobreposto por um
	// ao lado, sem recompilar.
	public class Ini
	{
		/// <summary>
		/// When sobre is given, values are merged into it and the same object is returned, so a
		/// later text overwrites earlier values for the same section and key.
		/// </summary>
		public static Ini Ler(string texto, Ini sobre = null)
		{
			Ini r = sobre ?? new Ini();
			// Stays null until the first header, so key lines that come before any section are
			// dropped.
			Dictionary<string, string> secao = null;
			foreach (string bruta in texto.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
			{
				// The BOM is stripped after Trim so that a UTF-8 BOM at the start of the first
				// line does not hide a header or key.
				string l = bruta.Trim().TrimStart('\uFEFF');
				if (l.Length == 0 || l[0] == ';' || l[0] == '#') continue;
				if (l[0] == '[' && l.EndsWith("]"))
				{
					string nome = l.Substring(1, l.Length - 2).Trim();
					// An existing section is reopened rather than replaced, which is what lets the
					// override file change single keys.
					if (!r.secoes.TryGetValue(nome, out secao)) r.secoes[nome] = secao = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					continue;
				}
				// Splits at the first '=', so "a=b=c" gives key "a" and value "b=c"; eq <= 0 skips
				// lines without '=' and lines with an empty key.
				int eq = l.IndexOf('=');
				if (eq <= 0 || secao == null) continue;
				secao[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
			}
			return r;
		}
		/// <summary>
		/// Returns padrao only when the section or key is absent; a key written with an empty value
		/// returns "".
		/// </summary>
		public string Valor(string secao, string chave, string padrao = "")
		{
			Dictionary<string, string> s;
			return secoes.TryGetValue(secao, out s) && s.TryGetValue(chave, out string v) ? v : padrao;
		}
		/// <summary>
		/// Both section names and keys compare case-insensitively.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, string>> secoes = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
	}

	public class Config
	{
		private const string Secao = "Config:Main";
		public string RootURL, RemoteConfigFile, StatusFile, DefaultGRF, ClientEXE, ClientParameter, Title, BaseURL;
		public string Origem = "embutida";

		// dratavo.ini embutido no executavel + sobreposicao por arquivo
		public static string Embutida()
		{
			using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("dratavo.ini"))
			using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
		}
		public static Config Carregar(string pastaExe)
		{
			Ini ini = Ini.Ler(Embutida());
			Config c = new Config();
			string sobre = Path.Combine(pastaExe, "dratavo.ini");
			// The override is parsed into the same ini, and Origem records both sources.
			if (File.Exists(sobre)) { Ini.Ler(File.ReadAllText(sobre, Encoding.UTF8), ini); c.Origem = "embutida + " + sobre; }
			c.RootURL = ini.Valor(Secao, "RootURL");
			c.RemoteConfigFile = ini.Valor(Secao, "RemoteConfigFile", "main.ini");
			c.StatusFile = ini.Valor(Secao, "StatusFile", "dratavo.dat");
			c.DefaultGRF = ini.Valor(Secao, "DefaultGRF", "mazzaro-zonas.grf");
			c.ClientEXE = ini.Valor(Secao, "ClientEXE", "mazzaro-2026.exe");
			c.ClientParameter = ini.Valor(Secao, "ClientParameter");
			c.Title = ini.Valor(Secao, "Title", "ValmenexRO - dratavo");
			c.BaseURL = ini.Valor(Secao, "BaseURL"); // onde mora o base.txt do cliente base
			return c;
		}
	}

	// Estado persistente no dratavo.dat: JSON (DataContractJsonSerializer),
	// gravado de forma atomica, com o indice aplicado, a versao e os pacotes aplicados.
	[DataContract]
	public class Estado
	{
		[DataMember(Name = "ultimo_indice", Order = 1)] public int UltimoIndice;      // quantidade de entradas do plist.txt ja aplicadas
		[DataMember(Name = "versao", Order = 2)] public string Versao = "";
		[DataMember(Name = "atualizado_em", Order = 3)] public string AtualizadoEm = "";
		[DataMember(Name = "aplicados", Order = 4)] public List<string> Aplicados = new List<string>();

		public static Estado Ler(string path)
		{
			// With no file the state is fresh, with index 0 and an empty list.
			if (!File.Exists(path)) return new Estado();
			try
			{
				using (FileStream fs = File.OpenRead(path))
				{
					Estado r = (Estado)new DataContractJsonSerializer(typeof(Estado)).ReadObject(fs);
					// DataContractJsonSerializer does not run field initializers, so Aplicados is
					// null when the JSON lacks it.
					r.Aplicados = r.Aplicados ?? new List<string>();
					return r;
				}
			}
			catch (SerializationException ex)
			{
				throw new InvalidDataException(path + " corrompido (" + ex.Message + "); apague-o para aplicar tudo de novo");
			}
		}

		public void Gravar(string path)
		{
			// Local time without an offset.
			AtualizadoEm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
			using (MemoryStream ms = new MemoryStream())
			{
				new DataContractJsonSerializer(typeof(Estado)).WriteObject(ms, this);
				// The JSON is written as UTF-8 followed by a trailing CRLF.
				Arquivos.GravarAtomico(path, Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(ms.ToArray()) + "\r\n"));
			}
		}
	}
}
