using System;
using System.Collections.Generic;
using System.IO;

namespace DrataVo
{
	// Uma entrada de um .thor: o conteudo fica comprimido (zlib) dentro do
	// proprio .thor, a partir de Offset, ate alguem pedir Dados().
	public class EntradaThor
	{
		public string Nome;
		public byte[] NomeBytes;
		public bool Remover;
		public int Tamanho;
		public int TamanhoComp;
		public byte[] Fonte; // o .thor inteiro
		public long Offset;

		public byte[] Dados()
		{
			try { return Zlib.Descomprimir(Fonte, (int)Offset, TamanhoComp, Tamanho); }
			catch (InvalidDataException e) { throw new InvalidDataException(Nome + ": " + e.Message); }
		}
	}

	// Patch .thor (little-endian): magic, 1 = mesclar num GRF, quantidade de
	// arquivos, modo, GRF alvo; modo 0x30 traz uma tabela zlib de entradas,
	// modo 0x21 um arquivo so (o exe do patcher).
	public class ArquivoThor
	{
		public const string Magic = "ASSF (C) 2007 Aeomin DEV";
		public bool ParaGrf;
		public string Alvo = ""; // vazio: o GRF padrao
		public List<EntradaThor> Entradas = new List<EntradaThor>();

		public static ArquivoThor Ler(byte[] thor)
		{
			try
			{
				var r = new BinaryReader(new MemoryStream(thor));
				if (Nomes.Latin1.GetString(Bytes(r, Magic.Length)) != Magic)
					throw new InvalidDataException("thor: nao e um .thor (magic diferente)");
				var t = new ArquivoThor { ParaGrf = r.ReadByte() == 1 };
				r.ReadInt32(); // quantidade de arquivos
				short modo = r.ReadInt16();
				t.Alvo = Nomes.Decodificar(Bytes(r, r.ReadByte()));
				if (modo == 0x21)
				{
					r.ReadByte();
					var e = new EntradaThor { Fonte = thor, TamanhoComp = r.ReadInt32(), Tamanho = r.ReadInt32() };
					e.NomeBytes = Bytes(r, r.ReadByte());
					e.Offset = r.BaseStream.Position; // os dados vem logo depois do nome
					t.Entradas.Add(Conferida(e));
				}
				else if (modo == 0x30)
				{
					int comp = r.ReadInt32();
					int off = r.ReadInt32();
					if (comp < 0 || off < 0 || (long)off + comp > thor.Length)
						throw new InvalidDataException("thor: tabela de arquivos fora do arquivo");
					var tr = new BinaryReader(new MemoryStream(Zlib.Inflar(thor, off, comp)));
					while (tr.BaseStream.Position < tr.BaseStream.Length)
					{
						var e = new EntradaThor { Fonte = thor, NomeBytes = Bytes(tr, tr.ReadByte()) };
						e.Remover = (tr.ReadByte() & 1) != 0;
						if (!e.Remover)
						{
							e.Offset = tr.ReadUInt32();
							e.TamanhoComp = tr.ReadInt32();
							e.Tamanho = tr.ReadInt32();
						}
						t.Entradas.Add(Conferida(e));
					}
				}
				else throw new InvalidDataException(string.Format("thor: modo 0x{0:x} desconhecido", modo));
				return t;
			}
			catch (EndOfStreamException)
			{
				throw new InvalidDataException("thor: arquivo truncado");
			}
		}

		private static byte[] Bytes(BinaryReader r, int n)
		{
			byte[] b = r.ReadBytes(n);
			if (b.Length != n) throw new EndOfStreamException();
			return b;
		}

		private static EntradaThor Conferida(EntradaThor e)
		{
			e.Nome = Nomes.Decodificar(e.NomeBytes);
			if (!e.Remover && (e.TamanhoComp < 0 || e.Tamanho < 0 || e.Offset + e.TamanhoComp > e.Fonte.Length))
				throw new InvalidDataException("thor: dados de " + e.Nome + " fora do arquivo");
			return e;
		}
	}
}
