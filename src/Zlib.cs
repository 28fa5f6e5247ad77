/*
 * Handles zlib framing by hand around the framework's DeflateStream: Comprimir writes the 2-byte
 * header and the big-endian Adler-32 trailer. Inflar checks the bounds and the header, inflates up
 * to a cap and verifies the trailer. Descomprimir also demands the exact expected size. CRC32 and
 * SHA256 hex digests sit alongside.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace DrataVo
{
	// zlib (cabecalho de 2 bytes, deflate, Adler-32) sobre o DeflateStream do
	// framework, CRC32 e SHA256: nada de DLL ao lado do dratavo.exe.
	public static class Zlib
	{
		private static readonly uint[] Tabela = MontarTabela();

		/// <summary>
		/// Reflected CRC-32 table with polynomial 0xEDB88320, one entry per byte value.
		/// </summary>
		private static uint[] MontarTabela()
		{
			var t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				t[n] = c;
			}
			return t;
		}

		public static uint Crc32(byte[] dados)
		{
			uint c = 0xFFFFFFFF;
			foreach (byte b in dados) c = Tabela[(c ^ b) & 0xFF] ^ (c >> 8);
			return c ^ 0xFFFFFFFF;
		}

		private static uint Adler32(byte[] dados)
		{
			uint a = 1, b = 0;
			for (int i = 0; i < dados.Length; i++)
			{
				// Reducing by 65521 on every byte keeps a and b far from uint overflow.
				a = (a + dados[i]) % 65521;
				b = (b + a) % 65521;
			}
			return (b << 16) | a;
		}

		// exatamente tamanhoReal bytes, senao InvalidDataException
		public static byte[] Descomprimir(byte[] dados, int inicio, int tamanho, int tamanhoReal)
		{
			byte[] r = Inflar(dados, inicio, tamanho, tamanhoReal);
			if (r.Length != tamanhoReal)
				throw new InvalidDataException(string.Format("zlib: {0} bytes, esperado {1}", r.Length, tamanhoReal));
			return r;
		}

		// o que o fluxo tem, lendo no maximo limite + 1 bytes (um a mais denuncia tamanho errado)
		internal static byte[] Inflar(byte[] dados, int inicio, int tamanho, int limite = int.MaxValue - 1)
		{
			// At least 2 header bytes plus 4 Adler-32 bytes.
			if (inicio < 0 || tamanho < 6 || inicio + tamanho > dados.Length)
				throw new InvalidDataException("zlib: fluxo fora dos dados");
			int cmf = dados[inicio], flg = dados[inicio + 1];
			// Low nibble 8 means deflate, and the 16-bit header must be divisible by 31 (0x78 0x9C
			// is 30876 = 31 × 996). A preset dictionary (FDICT bit) is refused.
			if ((cmf & 0x0F) != 8 || (cmf * 256 + flg) % 31 != 0 || (flg & 0x20) != 0)
				throw new InvalidDataException("zlib: cabecalho invalido");
			var saida = new MemoryStream();
			try
			{
				using (var d = new DeflateStream(new MemoryStream(dados, inicio + 2, tamanho - 2), CompressionMode.Decompress))
				{
					byte[] b = new byte[1 << 16];
					int n;
					// Each read is capped, so the output stops at limite + 1 bytes; with limite
					// 100, it stops at 101 bytes.
					while (saida.Length <= limite && (n = d.Read(b, 0, (int)Math.Min(b.Length, limite + 1L - saida.Length))) > 0)
						saida.Write(b, 0, n);
				}
			}
			catch (Exception e) when (e is IOException || e is InvalidDataException)
			{
				throw new InvalidDataException("zlib: fluxo corrompido (" + e.Message + ")");
			}
			byte[] r = saida.ToArray();
			// Past the limit the stream was not read to its end, so the Adler check is skipped and
			// the caller sees the oversize length.
			if (r.Length > limite) return r;
			int fim = inicio + tamanho - 4;
			uint adler = (uint)(dados[fim] << 24 | dados[fim + 1] << 16 | dados[fim + 2] << 8 | dados[fim + 3]);
			if (adler != Adler32(r))
				throw new InvalidDataException("zlib: Adler-32 nao confere");
			return r;
		}

		public static byte[] Comprimir(byte[] dados)
		{
			using (var ms = new MemoryStream())
			{
				ms.WriteByte(0x78);
				ms.WriteByte(0x9C);
				// leaveOpen keeps ms alive; disposing the DeflateStream flushes the final block
				// before the trailer is appended.
				using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(dados, 0, dados.Length);
				uint a = Adler32(dados);
				ms.Write(new[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a }, 0, 4);
				return ms.ToArray();
			}
		}

		public static string Sha256(byte[] dados)
		{
			using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(dados));
		}

		// data.grf tem 4,5 GB: lido como fluxo
		public static string Sha256Arquivo(string path)
		{
			// Hashed through a 1 MiB buffer, so the file is never held whole in memory.
			using (SHA256 h = SHA256.Create())
			using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
				return Hex(h.ComputeHash(f));
		}

		private static string Hex(byte[] b)
		{
			var s = new StringBuilder(b.Length * 2);
			foreach (byte x in b) s.Append(x.ToString("x2"));
			return s.ToString();
		}
	}
}
