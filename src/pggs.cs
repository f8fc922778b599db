/*
 * Parses a texture container, rebuilds each entry as a standalone DDS stream with a generated
 * 128-byte header, and lets entries be exported, replaced and written back. The constructor calls
 * ReadArchive, which fills Entries, flist and DdsStreams and keeps a full in-memory copy of the
 * source file in tex. SaveArchive splices each stream's pixel bytes back over the original byte
 * ranges, so the output keeps the source layout and length.
 */
using System;
using System.Text;
using System.IO;
using System.Net;

namespace Dirt2_DDS_Tools
{
    public class DdsArchive
    {
        /// <summary>
        /// The 32 Int32 values, written in order, form the 128-byte header; wDXT rebuilds them
        /// before each entry is serialized.
        /// </summary>
        private Int32[] DXTheader;//存储dds文件头
        private String fname;//pggs文件名
        public MemoryStream[] DdsStreams;
        private MemoryStream tex;//复制的pggs数据
        public DdsEntry[] Entries;
        private Int32 num;//纹理数量
        public String[] flist;

        //构造函数，分析pggs文件
        public DdsArchive(String fnames)
        {
            fname = fnames;
            DXTheader = new Int32[32];
            // Initial capacity; ReadArchive doubles the array whenever it fills, e.g. from 57 to
            // 114.
            Entries = new DdsEntry[57];
            num = 0;
            ReadArchive();
        }
        //素材填写dds头
        private void wDXT(Int32 height, Int32 width, Char dxt)
        {
            for (int i = 0; i < 32; i++)
            {
                DXTheader[i] = 0;
            }
            DXTheader[0] = 542327876;
            DXTheader[1] = 124;
            DXTheader[2] = 135175;
            DXTheader[3] = height;
            DXTheader[4] = width;
            DXTheader[7] = 10;
            DXTheader[19] = 32;
            DXTheader[20] = 4;
            if (dxt=='1')
            {
                DXTheader[21] = 827611204;
            }
            else
            {
                DXTheader[21] = 894720068;
            } 
            DXTheader[27] = 4198408;
        }
 
        //读取分析
        public void ReadArchive()
        {
            using BinaryReader src = new BinaryReader(File.OpenRead(fname));
            // Parsing starts at a fixed offset, and SaveArchive copies every byte before it
            // through unchanged.
            src.BaseStream.Seek(19058, SeekOrigin.Begin);
            //从固定地方读取分析dds数据
            byte flen;
            byte[] tmp = null;
            while (src.BaseStream.Position < src.BaseStream.Length)
            {
                if (num == Entries.Length)
                {
                    Array.Resize(ref Entries, num * 2);
                }
                // The size fields are stored big-endian, so NetworkToHostOrder converts them to
                // host order.
                Entries[num].fsize = IPAddress.NetworkToHostOrder(src.ReadInt32());
                src.BaseStream.Seek(12, SeekOrigin.Current);
                Entries[num].Height = IPAddress.NetworkToHostOrder(src.ReadInt32());
                src.BaseStream.Seek(8, SeekOrigin.Current);
                Entries[num].Width = IPAddress.NetworkToHostOrder(src.ReadInt32());
                src.BaseStream.Seek(15, SeekOrigin.Current);

                Entries[num].type = src.ReadChar();
                src.BaseStream.Seek(167, SeekOrigin.Current);
                // A single length byte prefixes the name, so a name is at most 255 bytes.
                flen=src.ReadByte();
                tmp = src.ReadBytes(flen);
                Entries[num].name = new ASCIIEncoding().GetString(tmp, 0, tmp.Length);
                src.BaseStream.Seek(47, SeekOrigin.Current);
                Entries[num].picaddr = (int)(src.BaseStream.Position);
                // fsize counts the bytes after the size field: 212 fixed bytes
                // (12+4+8+4+15+1+167+1), the name, 47 more bytes, then pixel data. For example,
                // fsize 1000 with a 10-byte name gives 1000-212-10-47 = 731 pixel bytes.
                Entries[num].piclenth = Entries[num].fsize - 212 - flen - 47;
                // Skips the pixel data plus 4 trailing bytes to reach the next size field; the
                // loop ends when the position reaches the end of the file.
                src.BaseStream.Seek(Entries[num].piclenth + 4, SeekOrigin.Current);
                num++;
            }

            DdsStreams = new MemoryStream[num];
            flist = new String[num];
            for (int i = 0; i < num; i++)
            {
                flist[i] = Entries[i].name;
                DdsStreams[i] = new MemoryStream();
                // Each stream holds the 128-byte header followed by the entry's raw pixel bytes.
                BinaryWriter ddstmp = new BinaryWriter(DdsStreams[i]);
                wDXT(Entries[i].Width, Entries[i].Height, Entries[i].type);
                for (int j = 0; j < 32; j++)
                {
                    ddstmp.Write(DXTheader[j]);
                }
                src.BaseStream.Seek(Entries[i].picaddr, SeekOrigin.Begin);
                tmp = src.ReadBytes(Entries[i].piclenth);
                ddstmp.Write(tmp);
            }


            //复制分析数据
            src.BaseStream.Seek(0, SeekOrigin.Begin);
            byte[] btmp2;
            btmp2 = src.ReadBytes((int)(src.BaseStream.Length));
            tex = new MemoryStream(btmp2);
            src.Close();
        }

        //导出文件路径，必须位于导出目录内
        private static String ExportPath(String pth, String name)
        {
            // The trailing separator makes the prefix check match whole directory names only.
            String baseDir = Path.GetFullPath(pth + Path.DirectorySeparatorChar);
            String full = Path.GetFullPath(pth + Path.DirectorySeparatorChar + name + ".dds");
            // Rejects names that resolve outside the export directory, such as ones with "..\"
            // segments; the comparison ignores case.
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Invalid texture name: " + name);
            }
            return full;
        }

        //导出所有dds
        public void expalldds(String pth)
        {
            int i;
            for (i = 0; i < num; i++)
            {
                String outPath = ExportPath(pth, Entries[i].name);
                if (File.Exists(pth + "\\" + Entries[i].name))
                {
                    File.Delete(outPath);
                }
                using (BinaryWriter outf = new BinaryWriter(File.Create(outPath)))
                {
                    // Copies the full stream, header included, so the written file is a complete
                    // DDS.
                    byte[] btmp = new byte[DdsStreams[i].Length];
                    DdsStreams[i].Seek(0, SeekOrigin.Begin);
                    DdsStreams[i].Read(btmp, 0, (int)(DdsStreams[i].Length));
                    outf.Write(btmp);
                    outf.Close();
                }
            }
        }
        //获取图片数据
        public byte[] getpic(int i)
        {
            // Returns a copy of the whole stream, header included.
            byte[] tmp = new byte[DdsStreams[i].Length];
            DdsStreams[i].Seek(0, SeekOrigin.Begin);
            DdsStreams[i].Read(tmp, 0, (int)(DdsStreams[i].Length));
            return tmp;
        }
        //导出dds
        public void expdds(int i, String pth)
        {
            String outPath = ExportPath(pth, Entries[i].name);
            if (File.Exists(pth + "\\" + Entries[i].name))
            {
                File.Delete(outPath);
            }
            BinaryWriter outf = new BinaryWriter(File.Create(outPath));
            byte[] btmp = new byte[DdsStreams[i].Length];
            DdsStreams[i].Seek(0, SeekOrigin.Begin);
            DdsStreams[i].Read(btmp, 0, (int)(DdsStreams[i].Length));
            outf.Write(btmp);
            outf.Close();
        }
        //导入dds
        public Boolean impdds(int i, String fnm)
        {
            Boolean sta=true;
            BinaryReader inf = new BinaryReader(File.OpenRead(fnm));
            // Accepts the file only if it is no longer than the current stream and less than 4096
            // bytes shorter. For example, a current stream of 1000128 bytes and a 1000000-byte
            // file differ by 128 and pass; a larger file returns false and leaves the stream
            // unchanged.
            if (((DdsStreams[i].Length - inf.BaseStream.Length) < 4096) && ((DdsStreams[i].Length - inf.BaseStream.Length) >= 0))
            {
                inf.BaseStream.Seek(0, SeekOrigin.Begin);
                byte[] btmp2 = inf.ReadBytes((int)(inf.BaseStream.Length));
                DdsStreams[i] = new MemoryStream(btmp2);
            }
            else
            {
                sta = false;
            }
            inf.Close();
            return sta;
        }
        //写出
        public void SaveArchive(String fnm,Boolean bak)
        {
            int i=0;
            if (bak)
            {
                // Picks the first unused backup index, so if .0.bak and .1.bak exist, .2.bak is
                // created.
                while (File.Exists(fname + "." + Convert.ToString(i) + ".bak"))
                {
                    i++;
                }
                File.Copy(fname, fname + "." + Convert.ToString(i) + ".bak", true);
            }
            if (File.Exists(fnm))
            {
                File.Delete(fnm);
            }
            using BinaryWriter outf = new BinaryWriter(File.Create(fnm));//新建恢复完的pggs
            BinaryReader itex = new BinaryReader(tex);
            itex.BaseStream.Seek(0, SeekOrigin.Begin);
            i = 0;
            while (i < num)
            {
                // Copies the original bytes from the current position up to this entry's pixel
                // data, which relies on Entries being in ascending picaddr order as ReadArchive
                // produces them.
                byte[] tmp = itex.ReadBytes((int)(Entries[i].picaddr - itex.BaseStream.Position));
                outf.Write(tmp);
                tmp = new byte[(int)(Entries[i].piclenth)];
                // Skips the 128-byte header and takes only piclenth bytes, so a longer imported
                // stream is cut off and a shorter one leaves the rest of tmp zero.
                DdsStreams[i].Seek(128, SeekOrigin.Begin);
                DdsStreams[i].Read(tmp, 0, (int)(Entries[i].piclenth));
                outf.Write(tmp);
                // Moves past the replaced bytes in the original so the output stays aligned with
                // the source layout.
                itex.BaseStream.Seek(Entries[i].piclenth, SeekOrigin.Current);
                i++;
            }
            // Copies everything after the last entry's pixel data, including its 4 trailing bytes.
            itex.BaseStream.CopyTo(outf.BaseStream);
            outf.Close();
        }
    }

    /// <summary>
    /// Fields parsed for one entry: the size and dimensions read from big-endian fields, the type
    /// code, the name, and the offset and length of the pixel data in the source file.
    /// </summary>
    public struct DdsEntry 
    {
        public Int32 fsize;
        public Int32 Height;
        public Int32 Width;
        public char type;
        public String name;
        public int picaddr;
        public int piclenth;
    }
}
