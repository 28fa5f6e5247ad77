/*
 * Gives the patcher one way to fetch files from either a local folder or an HTTP base URL, chosen
 * by the scheme of the constructor argument. Every name or relative path is validated by Conferir
 * or ConferirCaminho before an address is built, so requests stay under Base. Baixar returns a
 * whole file in memory and rejects a length mismatch, while BaixarParaArquivo appends to a partial
 * file, resuming from its size with an HTTP Range and checking sizes against the base.txt value,
 * with Copiar doing the chunked, cancellable copy. Web errors are turned into IOException carrying
 * the HTTP status when one exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;

namespace DrataVo
{
    /// <summary>De onde os arquivos vem: uma pasta local (--de) ou uma URL HTTP.</summary>
    public class Fonte
    {
        public readonly string Base;
        public readonly bool Http;

        public Fonte(string baseUrlOuPasta)
        {
            if (string.IsNullOrWhiteSpace(baseUrlOuPasta))
            {
                // Sem RootURL e sem --de nao hah de onde tirar nada.
                throw new ArgumentException("sem RootURL nem --de");
            }
            // The scheme match is case-insensitive; anything else, including other URL schemes, is
            // treated as a local path.
            Http = baseUrlOuPasta.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   baseUrlOuPasta.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            Base = Http
                    ? (baseUrlOuPasta.EndsWith("/") ? baseUrlOuPasta : baseUrlOuPasta + "/")
                    : Path.GetFullPath(baseUrlOuPasta);
        }

        /// <summary>so mandamos nome simples, nunca caminho.</summary>
        static readonly System.Text.RegularExpressions.Regex NomeOk =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$");

        /// <summary>
        /// The regex allows one leading letter or digit plus up to 127 letters, digits, dots,
        /// underscores or hyphens, so no slashes or backslashes; the extra ".." test also rejects
        /// names like a..b that the regex alone would pass. Returns the same string so calls can be
        /// inlined.
        /// </summary>
        public static string Conferir(string nome)
        {
            if (nome == null || !NomeOk.IsMatch(nome) || nome.Contains(".."))
            {
                throw new InvalidDataException("nome de arquivo recusado: " + nome);
            }
            return nome;
        }

        /// <summary>Caminho relativo de uma entrada do base.txt. Aceita as duas
        /// barras, rejeita tudo que saia da pasta do cliente e nomes que o Windows
        /// nao aceita.</summary>
        public static string ConferirCaminho(string caminho)
        {
            // Whole-path rules: not empty, at most 1024 characters, no colon (which blocks drive
            // forms like C:x) and no control characters below 0x20.
            if (string.IsNullOrEmpty(caminho) || caminho.Length > 1024 ||
                caminho.IndexOf(':') >= 0 || caminho.Any(ch => ch < 0x20))
            {
                throw new InvalidDataException("caminho recusado: " + caminho);
            }
            // Both separators are accepted and normalized to '/' before each segment is checked.
            string[] pedacos = caminho.Replace('\\', '/').Split('/');
            foreach (string p in pedacos)
            {
                // Empty segments catch leading, trailing or doubled slashes, so /a, a/ and a//b
                // are refused, as are . and .., segments over 255 characters and ones ending in a
                // space or dot. E.g. data\sprite/a.spr returns data/sprite/a.spr.
                if (p.Length == 0 || p == "." || p == ".." || p.Length > 255 ||
                    p.EndsWith(" ") || p.EndsWith("."))
                {
                    throw new InvalidDataException("caminho recusado: " + caminho);
                }
            }
            return string.Join("/", pedacos);
        }

        public string EnderecoCaminho(string caminho)
        {
            string[] pedacos = ConferirCaminho(caminho).Split('/');
            if (Http)
            {
                // Each segment is escaped on its own so the slashes stay separators: data/my
                // file.spr becomes Base + data/my%20file.spr.
                return Base + string.Join("/", pedacos.Select(Uri.EscapeDataString).ToArray());
            }
            string endereco = Base;
            foreach (string p in pedacos)
            {
                endereco = Path.Combine(endereco, p);
            }
            return endereco;
        }

        /// <summary>Endereco de um arquivo pelo nome simples.</summary>
        public string Endereco(string nome)
        {
            // Local names are joined to Base with Path.Combine; HTTP names are escaped and
            // appended to the slash-terminated Base.
            if (!Http)
            {
                return Path.Combine(Base, Conferir(nome));
            }
            return Base + Uri.EscapeDataString(Conferir(nome));
        }

        /// <summary>Os arquivos ja vem comprimidos: sem cache e sem descompressao
        /// automatica do HttpWebRequest.</summary>
        HttpWebRequest Pedido(string end)
        {
            // Every request skips caches and takes the raw response bytes, so what is hashed or
            // size-checked is exactly what the server stores; 30 s are allowed for the response
            // and 60 s for each read or write.
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(end);
            q.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            q.UserAgent = "dratavo/" + Programa.Versao;
            q.Timeout = 30000;
            q.ReadWriteTimeout = 60000;
            q.AutomaticDecompression = DecompressionMethods.None;
            return q;
        }

        static IOException Falha(string end, WebException e)
        {
            // A response with a status gives text like "address: HTTP 404"; connection failures
            // without a response fall back to the exception message.
            HttpStatusCode? status = (e.Response as HttpWebResponse)?.StatusCode;
            return new IOException(status.HasValue
                ? string.Format("{0}: HTTP {1}", end, (int)status.Value)
                : end + ": " + e.Message);
        }

        /// <summary>Baixa o arquivo inteiro (HTTP) ou le do disco. Le em pedacos de
        /// 64 KiB num MemoryStream dimensionado, progresso a cada ~1 MiB.</summary>
        public byte[] Baixar(string nome, Action<long, long> progresso = null)
        {
            string end = Endereco(nome);
            // Local reads take the whole file at once and report progress a single time, as
            // complete.
            if (!Http)
            {
                if (!File.Exists(end))
                {
                    throw new FileNotFoundException("nao existe: " + end);
                }
                byte[] bytes = File.ReadAllBytes(end);
                if (progresso != null)
                {
                    progresso(bytes.Length, bytes.Length);
                }
                return bytes;
            }

            HttpWebRequest q = Pedido(end);
            try
            {
                using (var resp = (HttpWebResponse)q.GetResponse())
                using (Stream fluxo = resp.GetResponseStream())
                {
                    // ContentLength is -1 when the server sends none; sizes over int.MaxValue are
                    // refused because the result is a single byte array.
                    long len = resp.ContentLength;
                    if (len > int.MaxValue)
                        throw new InvalidDataException(
                            string.Format("{0}: grande demais ({1} bytes)", nome, len));
                    // Preallocates the buffer only when the size is known and positive.
                    MemoryStream ms = len > 0 ? new MemoryStream((int)len) : new MemoryStream();
                    byte[] b = new byte[64 * 1024];
                    int n;
                    long lido = 0, ultimo = 0;
                    while ((n = fluxo.Read(b, 0, b.Length)) > 0)
                    {
                        ms.Write(b, 0, n);
                        lido += n;
                        // Progress fires once at least 1 MiB has arrived since the last report,
                        // plus once more at the end, so files under 1 MiB report only once.
                        if (progresso != null && lido - ultimo >= (1 << 20))
                        {
                            progresso(lido, len);
                            ultimo = lido;
                        }
                    }
                    // A length mismatch is only checked when a length was announced; with -1,
                    // whatever arrived is returned.
                    if (len >= 0 && lido != len)
                        throw new InvalidDataException(
                            string.Format("{0}: baixei {1} de {2} bytes", nome, lido, len));
                    if (progresso != null)
                    {
                        progresso(lido, len);
                    }
                    return ms.ToArray();
                }
            }
            catch (WebException wex)
            {
                // Only WebException is converted; InvalidDataException from the checks above
                // passes through unchanged.
                throw Falha(end, wex);
            }
        }

        /// <summary>Baixa (ou copia do disco), direto pro arquivo parcial, um arquivo
        /// do base.txt pelo caminho, retomando do tamanho do parcial. avancou() recebe
        /// o acrescimo em bytes (valor negativo se o servidor ignorar o Range);
        /// parar() interrompe cedo, deixando o parcial pra proxima vez.</summary>
        public void BaixarParaArquivo(string caminho, string parcial, long tamanho,
                                      Action<long> avancou, Func<bool> parar)
        {
            string end = EnderecoCaminho(caminho);
            // The resume point is the current size of the partial file, or 0 when there is none.
            long resumir = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
            if (!Http)
            {
                if (!File.Exists(end))
                {
                    throw new FileNotFoundException("nao existe: " + end);
                }
                // A local source must match the base.txt size exactly before any copying.
                if (new FileInfo(end).Length != tamanho)
                {
                    throw new InvalidDataException(string.Format(
                        "{0}: a fonte tem {1} bytes, o base.txt diz {2}",
                        caminho, new FileInfo(end).Length, tamanho));
                }
                using (FileStream de = new FileStream(
                    end, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
                using (FileStream para = new FileStream(
                    parcial, FileMode.Append, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    // Skips the bytes already in the partial and copies only the remainder.
                    de.Seek(resumir, SeekOrigin.Begin);
                    Copiar(de, para, caminho, tamanho - resumir, avancou, parar);
                }
                return;
            }
            // The loop repeats only after a 416 reply on the first try with a partial; the retry
            // runs with no Range.
            for (int tentativa = 0; ; tentativa++)
            {
                HttpWebRequest q = Pedido(end);
                if (resumir > 0)
                {
                    q.AddRange(resumir);
                }
                HttpWebResponse resp;
                try
                {
                    resp = (HttpWebResponse)q.GetResponse();
                }
                catch (WebException e)
                {
                    HttpStatusCode? status = (e.Response as HttpWebResponse)?.StatusCode;
                    if (status == HttpStatusCode.RequestedRangeNotSatisfiable && resumir > 0 &&
                        tentativa == 0)
                    {
                        // parcial maior que o arquivo inteiro: recomeca do zero.
                        e.Response.Close();
                        // The oversized partial is deleted and the request repeated from byte 0.
                        File.Delete(parcial);
                        resumir = 0;
                        continue;
                    }
                    throw Falha(end, e);
                }
                using (resp)
                using (Stream de = resp.GetResponseStream())
                {
                    // Resuming counts only on 206 Partial Content; a 200 reply means the whole
                    // file is coming.
                    bool continuar = resumir > 0 &&
                        resp.StatusCode == HttpStatusCode.PartialContent;
                    if (resumir > 0 && !continuar)
                    {
                        // servidor ignorou o Range: os bytes salvos sao descartados
                        File.Delete(parcial);
                        // The caller's running total drops by the discarded bytes: with 3145728
                        // bytes saved and a 200 reply, avancou(-3145728) is reported before the
                        // full body is counted again from zero.
                        avancou(-resumir);
                        resumir = 0;
                    }
                    // On a 206 reply ContentLength is the remaining part, so the sum must equal
                    // tamanho: with tamanho 10000 and 4000 saved, a length of 6000 passes. An
                    // unknown length skips this test and leaves Copiar's cap as the guard.
                    if (resp.ContentLength >= 0 && resumir + resp.ContentLength != tamanho)
                    {
                        throw new InvalidDataException(string.Format(
                            "{0}: o servidor tem {1} bytes, o base.txt diz {2}",
                            caminho, resumir + resp.ContentLength, tamanho));
                    }
                    using (FileStream para = new FileStream(
                        parcial, FileMode.Append, FileAccess.Write, FileShare.None, 1 << 16))
                    {
                        Copiar(de, para, caminho, tamanho - resumir, avancou, parar);
                    }
                }
                return;
            }
        }
        static void Copiar(Stream de, FileStream para, string caminho, long esperado,
                           Action<long> avancou, Func<bool> parar)
        {
            byte[] b = new byte[1 << 16];
            long copiado = 0;
            int n;
            while ((n = de.Read(b, 0, b.Length)) > 0)
            {
                // Cancellation is checked after each read and before writing, so the partial keeps
                // only whole chunks already written.
                if (parar != null && parar())
                {
                    throw new OperationCanceledException();
                }
                copiado += n;
                // The cap is checked before writing, so the partial never grows past the expected
                // remaining bytes.
                if (copiado > esperado)
                {
                    throw new InvalidDataException(
                        caminho + ": o servidor mandou mais bytes que o base.txt diz");
                }
                para.Write(b, 0, n);
                if (avancou != null)
                {
                    avancou(n);
                }
            }
            // o download retoma pelo tamanho do parcial: ele tem que estar no disco
            para.Flush(true);
        }
    }
}
