/*
 * Applies .thor files built by Ajuda through Aplicador.Aplicar, into a GRF or into the client
 * folder, and reads GRFs back with Grf.Ler to compare contents. Also covers refusals: another GRF
 * version, a wrong CRC32 in data.integrity, names leaving the folder, and broken .thor headers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static DrataVo.Testes.Ajuda;

namespace DrataVo.Testes
{
	// Patches .thor aplicados por Aplicador.Aplicar como o Fluxo chama, e o GRF por baixo.
	public class TestesPatch
	{
		static Dictionary<string, byte[]> Conteudo(string grf)
		{
			// One open stream serves every entry; each is read compressed with Comp and inflated
			// to its stored size. ToDictionary throws if two entries decode to the same name.
			using (var f = File.OpenRead(grf))
				return Grf.Ler(grf).ToDictionary(i => Nomes.Decodificar(i.Nome), i =>
				{
					byte[] c = i.Comp(f);
					return Zlib.Descomprimir(c, 0, c.Length, i.Tamanho);
				});
		}

		[Fact]
		public void Grf_escrito_e_lido_de_volta_e_outro_arquivo_recusado()
		{
			string p = Pasta(), g = Path.Combine(p, "x.grf");
			byte[] a = Bytes("conteudo de a"), b = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
			var itens = new[] { ("data\\a.txt", a), ("data\\한글\\b.bmp", b) }.Select(x =>
			{
				byte[] c = Zlib.Comprimir(x.Item2);
				return new ItemGrf { Nome = System.Text.Encoding.GetEncoding(949).GetBytes(x.Item1), Tamanho = x.Item2.Length, TamanhoComp = c.Length, Buffer = c };
			}).ToList();
			Grf.Escrever(g, itens);
			var lido = Conteudo(g);
			Assert.Equal(new[] { "data\\a.txt", "data\\한글\\b.bmp" }, lido.Keys);
			Assert.Equal(a, lido["data\\a.txt"]);
			Assert.Equal(b, lido["data\\한글\\b.bmp"]);

			File.WriteAllText(Path.Combine(p, "nao.grf"), "isto nao e um GRF, so texto comprido o bastante");
			Assert.Throws<InvalidDataException>(() => Grf.Ler(Path.Combine(p, "nao.grf")));
			byte[] outra = File.ReadAllBytes(g);
			// Writing 3 then 1 at bytes 42 and 43 makes that little-endian word read 0x103.
			outra[42] = 3; outra[43] = 1; // GRF 0x103
			File.WriteAllBytes(Path.Combine(p, "103.grf"), outra);
			Assert.Contains("0x103", Assert.Throws<InvalidDataException>(() => Grf.Ler(Path.Combine(p, "103.grf"))).Message);
		}

		[Fact]
		public void Thor_no_grf_cria_o_grf_troca_remove_e_confere_a_integridade()
		{
			string cli = Pasta(), grf = Path.Combine(cli, "mazzaro-zonas.grf");
			byte[] a = Bytes("a velho"), b = Bytes("b"), c = Bytes("c coreano");
			Aplicador.Aplicar(ArquivoThor.Ler(Thor(true, "", ("data\\a.txt", a), ("data\\b.txt", b), ("data\\몬스터.txt", c))), cli, "mazzaro-zonas.grf");
			var lido = Conteudo(grf);
			Assert.Equal(3, lido.Count);
			Assert.Equal(c, lido["data\\몬스터.txt"]);

			// '123456789' tem CRC32 cbf43926; o nome em outra caixa e com '/' e a mesma entrada
			byte[] novo = Bytes("123456789");
			// DATA/A.TXT maps to the same key as data\a.txt because Chave lowers ASCII letters and
			// turns '/' into '\'; the GRF then keeps the new spelling.
			var feito = Aplicador.Aplicar(ArquivoThor.Ler(Thor(true, "", ("DATA/A.TXT", novo), ("data\\b.txt", null),
				("data.integrity", Bytes("// conferencia\r\ndata\\a.txt = 0xcbf43926\r\n")))), cli, "mazzaro-zonas.grf");
			Assert.Equal(2, feito.Count);
			lido = Conteudo(grf);
			// data.integrity is checked, not stored: only two names remain once b is removed.
			Assert.Equal(new[] { "DATA/A.TXT", "data\\몬스터.txt" }, lido.Keys.OrderBy(k => k));
			Assert.Equal(novo, lido["DATA/A.TXT"]);

			// A CRC32 that does not match data\a.txt in the GRF makes Aplicar throw.
			var e = Assert.Throws<InvalidDataException>(() => Aplicador.Aplicar(ArquivoThor.Ler(Thor(true, "",
				("data.integrity", Bytes("data\\a.txt=12345678")))), cli, "mazzaro-zonas.grf"));
			Assert.Contains("CRC32", e.Message);
		}

		[Fact]
		public void Thor_na_pasta_grava_em_subpastas_remove_e_recusa_o_que_sai_dela()
		{
			// Pasta("cliente") nests the client one level down, so '..\fora.txt' would land in the
			// test's own GUID folder.
			string cli = Pasta("cliente"), velho = Path.Combine(cli, "velho.txt");
			File.WriteAllText(velho, "x");
			byte[] lub = Bytes("-- lua");
			Aplicador.Aplicar(ArquivoThor.Ler(Thor(false, "", ("System\\LuaFiles514\\a.lub", lub), ("velho.txt", null))), cli, "mazzaro-zonas.grf");
			Assert.Equal(lub, File.ReadAllBytes(Path.Combine(cli, "System", "LuaFiles514", "a.lub")));
			Assert.False(File.Exists(velho));

			var mau = ArquivoThor.Ler(Thor(false, "", ("bom.txt", lub), ("..\\fora.txt", lub)));
			Assert.Throws<InvalidDataException>(() => Aplicador.Aplicar(mau, cli, "mazzaro-zonas.grf"));
			// Neither file is written, so names are checked before anything reaches the disk, even
			// bom.txt listed first.
			Assert.False(File.Exists(Path.Combine(cli, "..", "fora.txt")));
			Assert.False(File.Exists(Path.Combine(cli, "bom.txt")));
		}

		[Fact]
		public void Thor_de_outro_formato_ou_cortado_e_recusado()
		{
			byte[] bom = Thor(false, "", ("a.txt", Bytes("aaaa")));
			byte[] magic = (byte[])bom.Clone();
			magic[0] = (byte)'X';
			byte[] modo = (byte[])bom.Clone();
			// Byte 29 is the low byte of the little-endian mode, so 0x30 becomes 0x22.
			modo[29] = 0x22;
			Assert.Contains("magic", Assert.Throws<InvalidDataException>(() => ArquivoThor.Ler(magic)).Message);
			Assert.Contains("0x22", Assert.Throws<InvalidDataException>(() => ArquivoThor.Ler(modo)).Message);
			// Cutting 3 bytes clips the table at the end, so its offset plus size runs past the
			// file.
			Assert.Throws<InvalidDataException>(() => ArquivoThor.Ler(bom.Take(bom.Length - 3).ToArray()));
			// 30 bytes end one byte into the 2-byte mode, so the read runs out of data.
			Assert.Throws<InvalidDataException>(() => ArquivoThor.Ler(bom.Take(30).ToArray()));
		}
	}
}
