/*
 * Runs one patcher session over a client folder: CarregarMain reads the server's main.ini,
 * ConferirBase and InstalarBase compare and fetch a base client listed in base.txt when a BaseURL
 * exists, and Aplicar checks the folder, downloads each pending .thor from the patch list,
 * verifies its SHA256 against the sums list, refuses patches that touch protected names and
 * applies them. Progress is kept in the status file inside Pasta and is saved after every applied
 * patch, so a later run only fetches what is left. The static pair AtualizarPatcher and LimparOld
 * replace the running exe by renaming and then remove the leftover copy, and Jogar starts the
 * game. Log and Progresso are the only output channels, and both start as no-ops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DrataVo
{
    public class Fluxo
    {
        public readonly Config Cfg;
        public readonly string Pasta;
        public readonly Fonte Fonte;
        /// <summary>
        /// Copied from the config in the constructor but writable, so a caller can point the base
        /// kit elsewhere or clear it; TemBase, ConferirBase and InstalarBase all read this field,
        /// not Cfg.
        /// </summary>
        public string BaseURL;
        /// <summary>
        /// Both callbacks default to empty lambdas, so every call site can invoke them without a
        /// null check; Progresso receives a fraction from 0 to 1 and a status line.
        /// </summary>
        public Action<string> Log = _ => { };
        public Action<double, string> Progresso = (_, __) => { };

        public Fluxo(Config cfg, string pasta, Fonte fonte)
        {
            Cfg = cfg;
            // Made absolute once so the state file, the client checks and the launched process all
            // use the same full path, whatever the current directory later becomes.
            Pasta = Path.GetFullPath(pasta);
            Fonte = fonte;
            BaseURL = cfg.BaseURL;
        }

        /// <summary>
        /// A whitespace-only BaseURL counts as having no base kit.
        /// </summary>
        public bool TemBase { get { return !string.IsNullOrWhiteSpace(BaseURL); } }

        /// <summary>Arquivo de estado: o que ja foi aplicado (indices da patchlist),
        /// pro dratavo nao reaplicar.</summary>
        public string ArquivoEstado { get { return Path.Combine(Pasta, Cfg.StatusFile); } }

        string Texto(Fonte f, string nome)
        {
            // Downloads the whole file and decodes it as UTF-8; TrimStart drops any leading U+FEFF
            // so a byte-order mark does not end up glued to the first key the parsers see.
            return System.Text.Encoding.UTF8.GetString(f.Baixar(nome)).TrimStart('\uFEFF');
        }

        /// <summary>Carrega o main.ini da fonte principal.</summary>
        public MainIni CarregarMain()
        {
            try
            {
                // Only IOException is rewrapped as FalhaPatcher; an InvalidDataException from a
                // refused name or a short download is not an IOException and reaches the caller
                // unchanged.
                return MainIni.Ler(Texto(Fonte, Cfg.RemoteConfigFile));
            }
            catch (IOException e)
            {
                throw new FalhaPatcher(
                    FalhaPatcher.Erro,
                    "não consegui ler o " + Cfg.RemoteConfigFile + " do servidor: " + e.Message);
            }
        }

        /// <summary>Barra o .thor num cliente que nao eh o kRO 2026-02-19.</summary>
        public void ConferirCliente()
        {
            // Any listed mismatch aborts the run; the advice shown depends on TemBase: with a base
            // kit the files can be deleted and fetched again, without one the user gets the
            // download hint.
            List<string> erros = ClienteKro2026.Conferir(Pasta);
            if (erros.Count > 0)
            {
                string prosa = TemBase
                    ? "Kit de desenvolvedor: o cliente base baixado não bate com o esperado. " +
                      "Apague o(s) arquivo(s) acima e abra o dratavo de novo: ele baixa o que falta."
                    : ClienteKro2026.OndeBaixar;
                throw new FalhaPatcher(
                    FalhaPatcher.ClienteRecusado,
                    "Esta pasta não é o cliente kRO 2026-02-19 oficial (" + Pasta + "):\r\n - " +
                    string.Join("\r\n - ", erros) + "\r\n\r\n" + prosa);
            }
        }

        /// <summary>Confere o cliente base contra o base.txt da BaseURL.
        /// Devolve null sem BaseURL.</summary>
        public InstaladorBase.Situacao ConferirBase()
        {
            if (!TemBase)
            {
                return null;
            }
            // The base kit uses its own Fonte on BaseURL, independent of the main source that
            // served main.ini.
            Fonte fonte = new Fonte(BaseURL);
            List<ItemBase> itens;
            try
            {
                itens = InstaladorBase.LerManifesto(Texto(fonte, "base.txt"));
            }
            catch (IOException e)
            {
                throw new FalhaPatcher(
                    FalhaPatcher.Erro, "não consegui ler o base.txt da BaseURL (" + fonte.Base + "): " + e.Message);
            }
            return InstaladorBase.Conferir(itens, Pasta);
        }

        /// <summary>Baixa e instala o que falta do cliente base. O proprio exe, o
        /// dratavo.ini e o arquivo de estado sao poupados.</summary>
        public int InstalarBase(string exeProprio = null)
        {
            // Returns 0 both when there is no BaseURL and when the comparison finds nothing
            // missing; only otherwise does it download.
            InstaladorBase.Situacao s = ConferirBase();
            if (s == null)
            {
                return 0;
            }
            // Lists at most five differing names: with seven, the log shows the first five
            // followed by " ...".
            Log(s.Resumo + (s.Diferentes.Count > 0
                ? ": " + string.Join(", ", s.Diferentes.Take(5)) +
                  (s.Diferentes.Count > 5 ? " ..." : "")
                : ""));
            if (s.Faltando == 0)
            {
                return 0;
            }
            // arquivos do proprio patcher que o cliente base nao sobrescreve
            string[] poupar = {
                Path.GetFileName(exeProprio ?? "dratavo.exe"),
                "dratavo.ini",
                Cfg.StatusFile,
            };
            // Installs from a fresh Fonte on BaseURL with InstaladorBase.Paralelo as the
            // parallelism setting, skipping the spared names; the delegate turns byte counts into
            // the progress bar.
            int baixados = InstaladorBase.Instalar(new Fonte(BaseURL), s, Pasta, Log,
                delegate(long feito, long tot, int arq, int totArq)
                {
                    // The fraction is clamped to 1 and is 0 while the total is unknown; e.g.
                    // 52428800 of 104857600 bytes gives 0.5 and the text "Baixando o cliente base:
                    // 50 de 100 MB".
                    Progresso(tot > 0 ? Math.Min(1.0, feito / (double)tot) : 0,
                        string.Format("Baixando o cliente base: {0:0} de {1:0} MB ({2} de {3} arquivos)",
                            feito / 1048576.0, tot / 1048576.0, arq, totArq));
                }, poupar, InstaladorBase.Paralelo);
            // The MB figure is the expected missing size from the check, not a count of bytes
            // actually transferred.
            Log(string.Format("cliente base: {0} arquivo(s) baixados ({1:0.0} MB)",
                baixados, s.BytesFaltando / 1048576.0));
            return baixados;
        }

        /// <summary>Fonte dos .thor: o FileURL do main.ini ou, se nao tiver, o da
        /// fonte principal. Um FileURL relativo resolve contra a fonte principal.</summary>
        public Fonte FonteArquivos(MainIni m)
        {
            if (string.IsNullOrEmpty(m.FileUrl) || !Fonte.Http)
            {
                return Fonte;
            }
            return new Fonte(new Uri(new Uri(Fonte.Base), m.FileUrl).ToString());
        }

        /// <summary>Aplica tudo que falta. Devolve quantos patches foram aplicados.</summary>
        public int Aplicar(MainIni m, string exeProprio = null)
        {
            // The folder check runs first, so a wrong client is refused before anything is
            // downloaded.
            ConferirCliente();
            // Allow false stops the run with ServidorRecusou, appending PolicyMsg only when it is
            // non-empty.
            if (!m.Allow)
            {
                throw new FalhaPatcher(
                    FalhaPatcher.ServidorRecusou,
                    "o servidor não está aceitando atualizações agora" +
                    (m.PolicyMsg.Length > 0 ? ": " + m.PolicyMsg : ""));
            }
            // Both list names pass Fonte.Conferir, so main.ini can only point at plain file names
            // in the main source, never at paths.
            List<KeyValuePair<int, string>> patchList = Listas.Plist(Texto(Fonte, Fonte.Conferir(m.PatchList)));
            Dictionary<string, string> somas = Listas.Somas(Texto(Fonte, Fonte.Conferir(m.SumsList)));
            Estado estado = Estado.Ler(ArquivoEstado);
            // Keeps list order and selects by index, not by name: with UltimoIndice 12 and list
            // indices 10, 12, 13, 15, only 13 and 15 are pending.
            List<KeyValuePair<int, string>> pendentes =
                patchList.Where(x => x.Key > estado.UltimoIndice).ToList();
            Log(string.Format("servidor: versao {0}, {1} patches na lista; ultimo aplicado aqui: {2}",
                m.Versao.Length > 0 ? m.Versao : "?", patchList.Count, estado.UltimoIndice));
            if (pendentes.Count == 0)
            {
                Log("nada a fazer: o cliente ja esta atualizado");
                Progresso(1, "Cliente atualizado.");
                return 0;
            }
            Fonte fonteLotes = FonteArquivos(m);
            // Lowercased once so the loose-file check below compares entry names
            // case-insensitively against the patcher's own file name.
            string proprio = Path.GetFileName(exeProprio ?? "dratavo.exe").ToLowerInvariant();
            for (int i = 0; i < pendentes.Count; i++)
            {
                int indice = pendentes[i].Key;
                // Each patch name is checked again because it comes from the downloaded list and
                // is used both as a download name and as the key into the sums.
                string nome = Fonte.Conferir(pendentes[i].Value);
                string rotulo = string.Format("{0}/{1} {2}", i + 1, pendentes.Count, nome);
                string soma;
                // A patch missing from the sums list is refused before its download starts.
                if (!somas.TryGetValue(nome, out soma))
                {
                    throw new FalhaPatcher(FalhaPatcher.ServidorRecusou, nome + ": sem SHA256 no " + m.SumsList);
                }
                // k holds this iteration's index for the delegate, which Baixar calls while the
                // download runs.
                int k = i;
                byte[] thor = fonteLotes.Baixar(nome, delegate(long lido, long total)
                {
                    // Each patch owns 1/N of the bar, and downloading fills 90% of its slice; e.g.
                    // the second of four patches (k=1) half downloaded gives (1 + 0.45) / 4 =
                    // 0.3625. When the size is unknown (total not above 0) the slice shows 0.5.
                    Progresso((k + (total > 0 ? 0.9 * lido / total : 0.5)) / pendentes.Count,
                        string.Format("Baixando {0} ({1:0.0} MB)", rotulo, lido / 1048576.0));
                });
                string conferido = Zlib.Sha256(thor);
                // Compared as exact strings, so the sums list must write each digest in the same
                // form Zlib.Sha256 produces.
                if (conferido != soma)
                {
                    throw new FalhaPatcher(FalhaPatcher.ServidorRecusou, nome + ": SHA256 " + conferido +
                        " diferente do " + m.SumsList + " (" + soma + "); download corrompido?");
                }
                Progresso((i + 0.9) / pendentes.Count, "Aplicando " + rotulo);
                ArquivoThor arq = ArquivoThor.Ler(thor);
                // A GRF patch is judged by its target archive, which defaults to DefaultGRF when
                // Alvo is empty; a loose-file patch is judged entry by entry. Either way the check
                // happens before Aplicador touches the folder.
                if (arq.ParaGrf)
                {
                    string alvo = string.IsNullOrEmpty(arq.Alvo) ? Cfg.DefaultGRF : arq.Alvo;
                    if (ClienteKro2026.Protegido(alvo))
                    {
                        throw new FalhaPatcher(
                            FalhaPatcher.ServidorRecusou, nome + ": o patch quer mexer no " + alvo + " da Gravity; recusado");
                    }
                }
                else
                {
                    // arquivos soltos na pasta: nada da Gravity nem o proprio patcher
                    foreach (EntradaThor ent in arq.Entradas)
                    {
                        if (ClienteKro2026.Protegido(ent.Nome) ||
                            ent.Nome.ToLowerInvariant() == proprio)
                        {
                            throw new FalhaPatcher(
                                FalhaPatcher.ServidorRecusou, nome + ": o patch quer gravar " + ent.Nome + "; recusado");
                        }
                    }
                }
                List<string> feito = Aplicador.Aplicar(
                    arq, Pasta, Cfg.DefaultGRF, s => Log(nome + ": " + s));
                // Estado soh anda quando esse patch inteiro aplicou.
                estado.UltimoIndice = indice;
                estado.Versao = m.Versao;
                estado.Aplicados.Add(string.Format("{0} {1}", indice, nome));
                // Saving after each patch means a failure on a later one leaves the earlier ones
                // recorded, and the next run resumes after the last saved index.
                estado.Gravar(ArquivoEstado);
                Log(string.Format("aplicado {0} {1}: {2} acoes", indice, nome, feito.Count));
            }
            Progresso(1, "Cliente atualizado.");
            // Returns the number applied in this run, which is every pending patch, since any
            // failure throws instead of returning.
            return pendentes.Count;
        }

        public enum Atualizacao
        {
            NaoPrecisa,
            Atualizado,
        }

        /// <summary>
        /// Se o main.ini apontar um patcher novo (PatcherSum/PatcherPath), baixa, confere
        /// e troca o proprio exe. O exe rodando continua aberto pelo proprio processo,
        /// entao a troca eh: vivo -> .old, novo -> vivo.
        /// </summary>
        public static Atualizacao AtualizarPatcher(Fonte fonte, MainIni m, string exe, Action<string> log)
        {
            // Both PatcherSum and PatcherPath must be present; an exe whose current SHA256 already
            // equals PatcherSum is left alone, which also keeps a freshly replaced exe from
            // updating again.
            if (string.IsNullOrEmpty(m.PatcherSum) || string.IsNullOrEmpty(m.PatcherPath))
            {
                return Atualizacao.NaoPrecisa;
            }
            if (Zlib.Sha256Arquivo(exe) == m.PatcherSum)
            {
                return Atualizacao.NaoPrecisa;
            }
            log("patcher novo no servidor (" +
                (m.PatcherVersion.Length > 0 ? m.PatcherVersion : m.PatcherSum.Substring(0, 12)) +
                "); baixando " + m.PatcherPath);
            byte[] binario = fonte.Baixar(m.PatcherPath);
            // A .thor wrapper must hold exactly one entry that is not a removal; that entry's data
            // becomes the candidate exe.
            if (m.PatcherPath.EndsWith(".thor", StringComparison.OrdinalIgnoreCase))
            {
                ArquivoThor arq = ArquivoThor.Ler(binario);
                if (arq.Entradas.Count != 1 || arq.Entradas[0].Remover)
                {
                    throw new FalhaPatcher(
                        FalhaPatcher.ServidorRecusou, m.PatcherPath + ": o .thor do patcher precisa ter um arquivo so");
                }
                binario = arq.Entradas[0].Dados();
            }
            // The hash is checked on the unwrapped bytes, the same value the running exe is
            // compared against above.
            if (Zlib.Sha256(binario) != m.PatcherSum)
            {
                throw new FalhaPatcher(
                    FalhaPatcher.ServidorRecusou, m.PatcherPath + ": SHA256 do patcher novo nao e o PatcherSum do main.ini");
            }
            // Refuses anything not starting with the MZ signature of a Windows executable, even
            // after the hash matched.
            if (binario.Length < 2 || binario[0] != 'M' || binario[1] != 'Z')
            {
                throw new FalhaPatcher(FalhaPatcher.ServidorRecusou, m.PatcherPath + ": nao e um exe");
            }
            string antigo = exe + ".old";
            string novo = exe + ".new";
            // The new exe is written beside the live one first, so a failed write leaves the live
            // exe untouched.
            File.WriteAllBytes(novo, binario);
            // An earlier .old is removed so the rename below has a free target.
            if (File.Exists(antigo))
            {
                File.Delete(antigo);
            }
            File.Move(exe, antigo); // o .exe rodando pode ser renomeado, nao apagado
            try
            {
                File.Move(novo, exe);
            }
            catch
            {
                // If moving the new file in fails, the original goes back to its name before the
                // error is rethrown.
                File.Move(antigo, exe); // devolve o exe anterior
                throw;
            }
            log("patcher atualizado: " + exe + " (o anterior ficou em " +
                Path.GetFileName(antigo) + ", apagado na proxima execucao)");
            return Atualizacao.Atualizado;
        }

        /// <summary>Apaga o .old que um patcher novo deixou ao se substituir; chama
        /// no inicio de cada execucao, pode falhar se o outro ainda nao fechou.</summary>
        public static bool LimparOld(string exe, int tentativas = 15)
        {
            string antigo = exe + ".old";
            // Tries up to tentativas deletes, sleeping 200 ms after each IOException or access
            // error; with the default of 15 that is about 3 seconds of waiting. Other exceptions
            // propagate.
            for (int t = 0; t < tentativas && File.Exists(antigo); t++)
            {
                try
                {
                    File.Delete(antigo);
                }
                catch (IOException)
                {
                    Thread.Sleep(200);
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(200);
                }
            }
            // True when the .old is gone, including when it never existed.
            return !File.Exists(antigo);
        }

        public void Jogar()
        {
            string exe = Path.Combine(Pasta, Cfg.ClientEXE);
            if (!File.Exists(exe))
            {
                throw new FalhaPatcher(FalhaPatcher.Erro, "não achei " + Cfg.ClientEXE + " na pasta do cliente");
            }
            // A null ClientParameter becomes no arguments; UseShellExecute false starts the exe
            // directly with Pasta as its working directory, and the process is not waited on.
            ProcessStartInfo ps = new ProcessStartInfo(exe, Cfg.ClientParameter ?? "");
            ps.WorkingDirectory = Pasta;
            ps.UseShellExecute = false;
            Process.Start(ps);
        }
    }
}
