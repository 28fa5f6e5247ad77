/*
 * Reads and writes GRF archives of version 0x200 without encryption. Ler checks the 46-byte
 * header, seeks to the zlib-compressed file table, inflates it and turns each file entry into an
 * ItemGrf that points at its still-compressed data; directories are dropped and encrypted entries
 * refused. Escrever copies each item's compressed bytes unchanged into a temporary file, opening
 * each source archive once, then appends the new table, fills in the header and swaps the
 * temporary file into place. ItemGrf.Comp is the shared step that fetches compressed bytes from
 * either an in-memory Buffer or an open source stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DrataVo
{
    public class ItemGrf
    {
        /// <summary>
        /// Raw name bytes from the table, kept undecoded and written back unchanged.
        /// </summary>
        public byte[] Nome;

        public int Tamanho;
        public int TamanhoComp;
        /// <summary>
        /// Absolute position in Arquivo, already including the 46-byte header; when Buffer is set
        /// it is an index into Buffer instead.
        /// </summary>
        public long Offset;
        public string Arquivo;
        public byte[] Buffer; // entradas novas, ainda nao gravadas

        /// <summary>
        /// Returns exactly TamanhoComp compressed bytes. Buffer-backed items ignore f, so a null
        /// stream is fine for them.
        /// </summary>
        public byte[] Comp(FileStream f)
        {
            byte[] c = new byte[TamanhoComp];
            if (Buffer != null)
            {
                System.Buffer.BlockCopy(Buffer, (int)Offset, c, 0, TamanhoComp);
                return c;
            }
            f.Position = Offset;
            int pos = 0;
            // Read may return fewer bytes than asked, so it loops; reaching end of file first
            // means the archive is shorter than its table claims.
            while (pos < c.Length)
            {
                int n = f.Read(c, pos, c.Length - pos);
                if (n == 0)
                    throw new InvalidDataException("GRF truncado");
                pos += n;
            }
            return c;
        }
    }

    /// <summary>Le e escreve GRF 0x200 sem cifragem.</summary>
    public static class Grf
    {
        public const int Cabecalho = 46;

        public static readonly byte[] Magic =
            Encoding.ASCII.GetBytes("Master of Magic\0");

        public static List<ItemGrf> Ler(string path)
        {
            using (FileStream f = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] h = new byte[Cabecalho];
                if (f.Read(h, 0, Cabecalho) != Cabecalho)
                    throw new InvalidDataException(path + ": nao e GRF");
                for (int i = 0; i < Magic.Length; i++)
                    if (h[i] != Magic[i])
                        throw new InvalidDataException(path + ": nao e GRF");
                // Bytes 0-15 must match Magic; the uint at 30 is the table offset and the one at
                // 42 the version.
                uint rel = BitConverter.ToUInt32(h, 30);
                uint vers = BitConverter.ToUInt32(h, 42);
                if (vers != 0x200) // Version ((0x2 * 0x100) + 0x0)
                    throw new InvalidDataException(
                        string.Format("{0}: GRF 0x{1:x}, so 0x200 e aceito", path, vers));
                // That offset is relative to the end of the header, so the table starts at 46 +
                // rel.
                f.Position = Cabecalho + rel;
                byte[] tab = new byte[8];
                if (f.Read(tab, 0, 8) != 8)
                    throw new InvalidDataException(path + ": tabela fora do arquivo");
                // tamanho comprimido e tamanho real da tabela de arquivos
                int tamComp = BitConverter.ToInt32(tab, 0);
                int tamTabela = BitConverter.ToInt32(tab, 4);
                // Sizes are validated before allocating, so a corrupt header cannot make it read
                // past the file.
                if (tamComp < 0 || tamTabela < 0 || f.Position + tamComp > f.Length)
                    throw new InvalidDataException(path + ": tabela fora do arquivo");
                byte[] blob = new byte[tamComp];
                if (f.Read(blob, 0, tamComp) != tamComp)
                    throw new InvalidDataException(path + ": tabela truncada");
                byte[] tabela = Zlib.Descomprimir(blob, 0, tamComp, tamTabela);
                List<ItemGrf> lista = new List<ItemGrf>();
                int o = 0;
                while (o < tabela.Length)
                {
                    int fim = Array.IndexOf(tabela, (byte)0, o);
                    // Each entry is a NUL-terminated name followed by 17 bytes, so 18 bytes from
                    // the name's end must exist: compressed size at +0, real size at +8, flag at
                    // +12 and data offset at +13.
                    if (fim < 0 || fim + 18 > tabela.Length)
                        throw new InvalidDataException(path + ": tabela corrompida");
                    byte[] nome = new byte[fim - o];
                    Buffer.BlockCopy(tabela, o, nome, 0, nome.Length);
                    o = fim + 1;
                    int tc = BitConverter.ToInt32(tabela, o);
                    int t = BitConverter.ToInt32(tabela, o + 8);
                    byte flag = tabela[o + 12];
                    uint off = BitConverter.ToUInt32(tabela, o + 13);
                    o += 17;
                    // Flag bit 1 marks a file; entries without it are skipped, so a rewritten
                    // archive holds files only. Bits 2 and 4 mark encrypted data, which this code
                    // cannot read.
                    if ((flag & 1) == 0)
                        continue; // diretorio
                    if ((flag & 6) != 0)
                        throw new InvalidDataException(
                            path + ": entrada cifrada (DES) " + Nomes.Decodificar(nome));
                    // The bounds check uses long arithmetic (int plus uint), so a large offset
                    // cannot wrap around.
                    if (tc < 0 || Cabecalho + off + (uint)tc > f.Length)
                        throw new InvalidDataException(
                            path + ": dados de " + Nomes.Decodificar(nome) + " fora do arquivo");
                    lista.Add(new ItemGrf
                    {
                        Nome = nome,
                        Tamanho = t,
                        TamanhoComp = tc,
                        Offset = Cabecalho + off,
                        Arquivo = path,
                    });
                }
                return lista;
            }
        }

        /// <summary>Monta o GRF novo num .tmp ao lado do final e so entao troca
        /// pelo original.</summary>
        public static void Escrever(string path, IList<ItemGrf> itens)
        {
            string tmp = Arquivos.Temporario(path);
            // Source archives are opened once each and shared by all their items; paths compare
            // case-insensitively.
            Dictionary<string, FileStream> origens = new Dictionary<string, FileStream>(
                StringComparer.OrdinalIgnoreCase);
            try
            {
                MemoryStream tabela = new MemoryStream(); // tabela de arquivos
                BinaryWriter tw = new BinaryWriter(tabela);
                uint offData = 0;
                using (FileStream f = new FileStream(
                    tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                {
                    // Header bytes are reserved now and written last, when the data size is known.
                    f.Write(new byte[Cabecalho], 0, Cabecalho); // placeholder
                    foreach (ItemGrf it in itens)
                    {
                        FileStream origem = null;
                        // Buffer items need no stream, so origem stays null for them.
                        if (it.Buffer == null
                            && !origens.TryGetValue(it.Arquivo, out origem))
                        {
                            origens[it.Arquivo] = origem = new FileStream(
                                it.Arquivo, FileMode.Open, FileAccess.Read,
                                FileShare.Read, 1 << 20);
                        }
                        byte[] c = it.Comp(origem);
                        f.Write(c, 0, c.Length);
                        tw.Write(it.Nome);
                        tw.Write((byte)0);
                        tw.Write(c.Length); // length_comp
                        // Data is copied without recompression, so both size fields hold the
                        // stored length while the real size comes from the original entry; every
                        // entry is written with flag 1.
                        tw.Write(c.Length);
                        tw.Write(it.Tamanho);
                        tw.Write((byte)1);
                        // Offsets count from the end of the header: the first item gets 0, and
                        // with items of 100 and 250 bytes the third gets 350.
                        tw.Write(offData);
                        // checked makes more than 4 GiB of data throw OverflowException instead of
                        // wrapping; the catch then deletes the temporary file.
                        offData = checked(offData + (uint)c.Length);
                    }
                    tw.Flush();
                    byte[] tab = tabela.ToArray();
                    byte[] comp = Zlib.Comprimir(tab);
                    BinaryWriter w = new BinaryWriter(f);
                    // The table goes right after the data, at header + offData, matching the
                    // offset Ler reads.
                    w.Write(comp.Length);
                    w.Write(tab.Length);
                    w.Write(comp);
                    f.Position = 0;
                    w.Write(Magic);
                    w.Write(new byte[14]); // chave: sem DES
                    w.Write(offData);
                    w.Write((uint)0);
                    // The count field is written as the item count plus 7, with a zero field
                    // before it.
                    w.Write((uint)(itens.Count + 7));
                    w.Write((uint)0x200);
                    w.Flush();
                    f.Flush(true);
                }
                // Sources are closed before the swap so none is still open, including the target
                // when it is also a source.
                foreach (FileStream fs in origens.Values)
                {
                    fs.Dispose();
                }
                origens.Clear();
                Arquivos.Trocar(tmp, path);
            }
            catch
            {
                foreach (FileStream fs in origens.Values)
                {
                    fs.Dispose();
                }
                try
                {
                    // A failed cleanup is ignored so the original exception is the one rethrown.
                    File.Delete(tmp);
                }
                catch
                {
                }
                throw;
            }
        }

    }
}
