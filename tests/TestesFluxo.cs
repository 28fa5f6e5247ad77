/*
 * Exercises Fluxo's steps as the program builds it, with Config loaded from the client folder and
 * Fonte pointed at a server folder or at the loopback HTTP server from Ajuda. Base fills that
 * server side with files and a base.txt; the other tests write main.ini, patcher binaries or state
 * files directly, then check both return values and what ends up on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static DrataVo.Testes.Ajuda;

namespace DrataVo.Testes
{
	// Os trabalhos do Fluxo como o Programa o monta: Config.Carregar da pasta do
	// cliente e a Fonte numa pasta de servidor (--de).
	public class TestesFluxo
	{
		[Fact]
		public void Config_embutida_sobreposta_pelo_dratavo_ini_ao_lado()
		{
			string p = Pasta();
			// With no dratavo.ini beside it, every value and Origem come from the embedded
			// configuration.
			Config c = Config.Carregar(p);
			Assert.Equal("embutida", c.Origem);
			Assert.Equal("", c.RootURL);
			Assert.Equal("ValmenexRO - dratavo", c.Title);
			Assert.Equal("mazzaro-2026.exe", c.ClientEXE);
			File.WriteAllText(Path.Combine(p, "dratavo.ini"), "[Config:Main]\nRootURL=http://127.0.0.1:8000/\nTitle=Outro\n");
			c = Config.Carregar(p);
			Assert.Equal("http://127.0.0.1:8000/", c.RootURL);
			Assert.Equal("Outro", c.Title);
			// Keys the side file leaves out, like RemoteConfigFile, keep their embedded value, and
			// Origem names both sources.
			Assert.Equal("main.ini", c.RemoteConfigFile);
			Assert.Equal("embutida + " + Path.Combine(p, "dratavo.ini"), c.Origem);
		}

		[Fact]
		public void CarregarMain_le_o_main_ini_da_pasta_e_sem_ele_e_erro_1()
		{
			string srv = Pasta();
			File.WriteAllText(Path.Combine(srv, "main.ini"), "[Main]\nallow=nao\npolicy_msg=manutencao\nfile_url=patches/\nVersao=12\n" +
				"[Patch]\nPatcherSum=ABCDEF\nPatcherPath=dratavo.thor\n[Avisos]\nPagina=http://127.0.0.1:8000/avisos.html\n");
			Fluxo f = Fluxo(Pasta(), srv);
			MainIni m = f.CarregarMain();
			Assert.False(m.Allow);
			Assert.Equal("manutencao", m.PolicyMsg);
			Assert.Equal("patches/", m.FileUrl);
			Assert.Equal("12", m.Versao);
			// PatchList was not in the file, so this is its default.
			Assert.Equal("plist.txt", m.PatchList);
			// PatcherSum is kept in lower case: 'ABCDEF' reads as 'abcdef'.
			Assert.Equal("abcdef", m.PatcherSum);
			Assert.Equal("dratavo.thor", m.PatcherPath);
			Assert.Equal("http://127.0.0.1:8000/avisos.html", m.Avisos);
			File.Delete(Path.Combine(srv, "main.ini"));
			Assert.Equal(FalhaPatcher.Erro, Assert.Throws<FalhaPatcher>(() => f.CarregarMain()).Codigo);
		}

		[Fact]
		public void Aplicar_recusa_a_pasta_que_nao_e_o_cliente_kRO_de_2026_02_19()
		{
			string cli = Pasta();
			File.WriteAllText(Path.Combine(cli, "data.grf"), "abc");
			// A 3-byte data.grf and no other client files: the refusal lists each problem in one
			// message instead of stopping at the first.
			var e = Assert.Throws<FalhaPatcher>(() => Fluxo(cli, Pasta()).Aplicar(MainIni.Ler("")));
			Assert.Equal(FalhaPatcher.ClienteRecusado, e.Codigo);
			Assert.Contains("falta Ragexe-2026-02-19_unpacked.exe", e.Message);
			Assert.Contains("data.grf com 3 bytes, o original tem 4593835359", e.Message);
			Assert.Contains("falta new.grf", e.Message);
		}

		static string Base(string pasta, params (string caminho, byte[] dados)[] arquivos)
		{
			// Entries with null data are listed in base.txt with the hash and length of empty
			// content but get no file on the server.
			foreach (var (caminho, dados) in arquivos.Where(a => a.dados != null))
			{
				string f = Nomes.CaminhoSeguro(pasta, caminho);
				Directory.CreateDirectory(Path.GetDirectoryName(f));
				File.WriteAllBytes(f, dados);
			}
			// Each base.txt line is SHA-256, size and path separated by tabs, after one comment
			// line; the returned BaseURL line is meant for Fluxo's ini argument.
			File.WriteAllText(Path.Combine(pasta, "base.txt"), "# cliente base\n" + string.Concat(arquivos.Select(a =>
				string.Format("{0}\t{1}\t{2}\n", Zlib.Sha256(a.dados ?? new byte[0]), (a.dados ?? new byte[0]).Length, a.caminho))));
			return "BaseURL=" + pasta + "\n";
		}

		[Fact]
		public void InstalarBase_baixa_o_que_falta_em_subpastas_retoma_o_mzpart_e_deixa_o_que_existe()
		{
			string cli = Pasta(), srv = Pasta();
			byte[] grande = Enumerable.Range(0, 300000).Select(i => (byte)(i % 251)).ToArray(), lua = Bytes("-- lua"), meu = Bytes("local");
			string ini = Base(srv, ("data/grande.bin", grande), ("System\\a.lub", lua), ("existente.txt", Bytes("servidor, outro tamanho")));
			File.WriteAllBytes(Path.Combine(cli, "existente.txt"), meu);
			Directory.CreateDirectory(Path.Combine(cli, "data"));
			// A .mzpart holding the first 100000 of 300000 bytes stands for an interrupted
			// download that must be continued.
			File.WriteAllBytes(Path.Combine(cli, "data", "grande.bin.mzpart"), grande.Take(100000).ToArray());
			Fluxo f = Fluxo(cli, Pasta(), ini);
			string log = "";
			f.Log = s => log += s + "\n";
			// Two files are fetched; existente.txt differs only in size and stays as the local
			// copy, with the mismatch only logged.
			Assert.Equal(2, f.InstalarBase(Path.Combine(cli, "dratavo.exe")));
			Assert.Equal(grande, File.ReadAllBytes(Path.Combine(cli, "data", "grande.bin")));
			Assert.Equal(lua, File.ReadAllBytes(Path.Combine(cli, "System", "a.lub")));
			Assert.Equal(meu, File.ReadAllBytes(Path.Combine(cli, "existente.txt")));
			Assert.Empty(Directory.GetFiles(cli, "*.mzpart", SearchOption.AllDirectories));
			Assert.Contains("3 arquivos no base.txt, 1 presentes, 2 faltando", log);
			Assert.Contains("1 com tamanho diferente do base.txt", log);
			// A second run finds everything present and fetches nothing.
			Assert.Equal(0, f.InstalarBase(Path.Combine(cli, "dratavo.exe")));
		}

		[Fact]
		public void Por_HTTP_le_o_main_ini_e_retoma_o_cliente_base_pelo_Range()
		{
			string cli = Pasta(), srv = Pasta();
			byte[] grande = Enumerable.Range(0, 200000).Select(i => (byte)(i % 13)).ToArray();
			string url = Http(srv);
			Base(Directory.CreateDirectory(Path.Combine(srv, "base")).FullName, ("data/grande.bin", grande));
			File.WriteAllText(Path.Combine(srv, "main.ini"), "[Main]\nVersao=3\n");
			Directory.CreateDirectory(Path.Combine(cli, "data"));
			// 50000 of 200000 bytes are already on disk, so the download must ask the server for
			// 'bytes=50000-'.
			File.WriteAllBytes(Path.Combine(cli, "data", "grande.bin.mzpart"), grande.Take(50000).ToArray());
			Fluxo f = Fluxo(cli, url, "BaseURL=" + url + "base/\n");
			Assert.Equal("3", f.CarregarMain().Versao);
			Assert.Equal(1, f.InstalarBase());
			Assert.Equal(grande, File.ReadAllBytes(Path.Combine(cli, "data", "grande.bin")));
			File.Delete(Path.Combine(srv, "main.ini"));
			Assert.Contains("HTTP 404", Assert.Throws<FalhaPatcher>(() => f.CarregarMain()).Message);
		}

		[Fact]
		public void InstalarBase_recusa_SHA256_diferente_e_base_txt_que_quer_gravar_o_estado()
		{
			string cli = Pasta(), srv = Pasta();
			string ini = Base(srv, ("a.txt", Bytes("certo")));
			// 'troca' has the same 5 bytes as 'certo', so only the SHA-256 comparison can catch
			// the swap.
			File.WriteAllText(Path.Combine(srv, "a.txt"), "troca");
			var e = Assert.Throws<FalhaPatcher>(() => Fluxo(cli, Pasta(), ini).InstalarBase());
			Assert.Equal(FalhaPatcher.ServidorRecusou, e.Codigo);
			Assert.Contains("SHA256", e.Message);
			// After the refusal neither the file nor its partial download remain.
			Assert.False(File.Exists(Path.Combine(cli, "a.txt")));
			Assert.False(File.Exists(Path.Combine(cli, "a.txt.mzpart")));

			// o dratavo.ini ao lado ja existe; o dratavo.dat ainda nao, na primeira vez
			ini = Base(srv, ("dratavo.dat", Bytes("{}")));
			e = Assert.Throws<FalhaPatcher>(() => Fluxo(cli, Pasta(), ini).InstalarBase());
			Assert.Equal(FalhaPatcher.ServidorRecusou, e.Codigo);
			Assert.Contains("quer gravar dratavo.dat", e.Message);
		}

		[Fact]
		public void AtualizarPatcher_troca_o_exe_guarda_o_old_e_LimparOld_o_apaga()
		{
			string p = Pasta(), srv = Pasta(), exe = Path.Combine(p, "dratavo.exe");
			byte[] velho = Bytes("MZ velho"), novo = Bytes("MZ novo"), doThor = Bytes("MZ do thor");
			File.WriteAllBytes(exe, velho);
			File.WriteAllBytes(Path.Combine(srv, "dratavo-2.exe"), novo);
			File.WriteAllBytes(Path.Combine(srv, "dratavo.thor"), ThorUm("dratavo.exe", doThor));
			// Builds a main.ini whose PatcherSum is the SHA-256 of the given bytes and whose
			// PatcherPath names the file to fetch.
			Func<byte[], string, MainIni> main = (b, caminho) => MainIni.Ler("[Patch]\nPatcherSum=" + Zlib.Sha256(b) + "\nPatcherPath=" + caminho + "\n");

			Assert.Equal(Fluxo.Atualizacao.Atualizado, Fluxo.AtualizarPatcher(new Fonte(srv), main(novo, "dratavo-2.exe"), exe, _ => { }));
			Assert.Equal(novo, File.ReadAllBytes(exe));
			Assert.Equal(velho, File.ReadAllBytes(exe + ".old"));
			// LimparOld returns true here, after the .old copy was left by the update.
			Assert.True(Fluxo.LimparOld(exe));
			Assert.False(File.Exists(exe + ".old"));
			// The exe now hashes to PatcherSum, so the same main.ini asks for no update.
			Assert.Equal(Fluxo.Atualizacao.NaoPrecisa, Fluxo.AtualizarPatcher(new Fonte(srv), main(novo, "dratavo-2.exe"), exe, _ => { }));

			// With PatcherPath naming the .thor, the new exe is the content of its single 0x21
			// entry.
			Assert.Equal(Fluxo.Atualizacao.Atualizado, Fluxo.AtualizarPatcher(new Fonte(srv), main(doThor, "dratavo.thor"), exe, _ => { }));
			Assert.Equal(doThor, File.ReadAllBytes(exe));
		}

		[Fact]
		public void AtualizarPatcher_recusa_o_binario_de_outro_SHA256_e_deixa_o_exe()
		{
			string p = Pasta(), srv = Pasta(), exe = Path.Combine(p, "dratavo.exe");
			File.WriteAllBytes(exe, Bytes("MZ velho"));
			File.WriteAllBytes(Path.Combine(srv, "dratavo-2.exe"), Bytes("MZ adulterado"));
			MainIni m = MainIni.Ler("[Patch]\nPatcherSum=" + Zlib.Sha256(Bytes("MZ novo")) + "\nPatcherPath=dratavo-2.exe\n");
			var e = Assert.Throws<FalhaPatcher>(() => Fluxo.AtualizarPatcher(new Fonte(srv), m, exe, _ => { }));
			Assert.Equal(FalhaPatcher.ServidorRecusou, e.Codigo);
			// A hash mismatch leaves the current exe untouched and makes no .old backup.
			Assert.Equal(Bytes("MZ velho"), File.ReadAllBytes(exe));
			Assert.False(File.Exists(exe + ".old"));
		}

		[Fact]
		public void Estado_gravado_e_lido_de_volta_e_o_corrompido_e_recusado()
		{
			string dat = Path.Combine(Pasta(), "dratavo.dat");
			// A missing state file reads as an empty state starting at index 0.
			Assert.Equal(0, Estado.Ler(dat).UltimoIndice);
			var s = new Estado { UltimoIndice = 3, Versao = "12" };
			s.Aplicados.Add("3 c.thor");
			s.Gravar(dat);
			// The second Gravar writes over an existing file, which the first did not.
			s.Gravar(dat);
			Estado lido = Estado.Ler(dat);
			Assert.Equal(3, lido.UltimoIndice);
			Assert.Equal("12", lido.Versao);
			Assert.Equal(new[] { "3 c.thor" }, lido.Aplicados);
			// A bare 'ultimo_indice=3' is not the saved format and is refused instead of being
			// read as a fresh state.
			File.WriteAllText(dat, "ultimo_indice=3");
			Assert.Contains("corrompido", Assert.Throws<InvalidDataException>(() => Estado.Ler(dat)).Message);
		}

		[Fact]
		public void Jogar_abre_o_ClientEXE_com_o_ClientParameter_na_pasta_do_cliente()
		{
			string cli = Pasta(), jogo = Path.Combine(cli, "jogo.txt");
			// The stub copied in as the ClientEXE records its arguments and working folder in
			// jogo.txt.
			File.Copy(Path.Combine(Stubs(), "mazzaro-2026.exe"), Path.Combine(cli, "mazzaro-2026.exe"));
			Fluxo f = Fluxo(cli, Pasta(), "ClientParameter=-1rag1 -server\n");
			f.Jogar();
			// The game runs as a separate process, so this polls up to 100 times every 100 ms,
			// about 10 seconds, until the folder line is written.
			for (int i = 0; i < 100 && !(File.Exists(jogo) && File.ReadAllText(jogo).Contains("pasta:")); i++) Thread.Sleep(100);
			Assert.Equal("argumentos: -1rag1 -server\npasta: " + cli + "\n", File.ReadAllText(jogo));
			File.Delete(Path.Combine(cli, "mazzaro-2026.exe"));
			// Without the ClientEXE on disk, Jogar fails with FalhaPatcher.
			Assert.Throws<FalhaPatcher>(() => f.Jogar());
		}
	}
}
