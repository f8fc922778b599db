/*
 * xUnit tests for DdsArchive, each working on its own copy of sample.pggs from the build output.
 * They check the names, DXT types and sizes read from the archive, DDS output made of a 128-byte
 * header plus the raw pixel bytes, exporting into a folder, refusing escaping names and oversized
 * imports, and saving with numbered .bak backups and untouched trailing bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Dirt2_DDS_Tools;
using Xunit;

public class DdsArchiveTests
{
    //样本pggs复制到临时目录
    private readonly String dir = Directory.CreateTempSubdirectory().FullName;
    private String Sample()
    {
        String pggs = Path.Combine(dir, "sample.pggs");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "sample.pggs"), pggs);
        return pggs;
    }

    [Fact]
    public void ReadsEveryTexture()
    {
        DdsArchive a = new DdsArchive(Sample());
        Assert.Equal(new[] { "car_body", "wheel" }, a.flist);
        // type is a char holding the digit after DXT: the sample has one DXT1 and one DXT5
        // texture.
        Assert.Equal(new[] { '1', '5' }, a.Entries.Take(2).Select(e => e.type));
        Assert.Equal(16, a.Entries[0].Height);
        Assert.Equal(8, a.Entries[0].Width);
        Assert.Equal(2, a.DdsStreams.Length);
    }

    [Fact]
    public void ReadsMoreThan57Textures()
    {
        String pggs = Sample();
        DdsArchive a = new DdsArchive(pggs);
        byte[] data = File.ReadAllBytes(pggs);
        // Everything after the first texture's pixels is appended 57 times; 2 original entries
        // plus 57 copies must give 59.
        int end = a.Entries[0].picaddr + a.Entries[0].piclenth;
        for (int n = 0; n < 57; n++)
        {
            File.AppendAllBytes(pggs, data[end..]);
        }
        Assert.Equal(59, new DdsArchive(pggs).flist.Length);
    }

    [Fact]
    public void TextureIsDdsWith128ByteHeaderAndArchivePixels()
    {
        String pggs = Sample();
        DdsArchive a = new DdsArchive(pggs);
        byte[] dds = a.getpic(1);
        Assert.Equal("DDS ", Encoding.ASCII.GetString(dds, 0, 4));
        // 124 is the DDS header size field, and offset 84 holds the FourCC, here DXT5 from the
        // entry's type.
        Assert.Equal(124, BitConverter.ToInt32(dds, 4));
        Assert.Equal("DXT5", Encoding.ASCII.GetString(dds, 84, 4));
        // 4-byte magic plus 124-byte header makes 128, followed by piclenth bytes copied unchanged
        // from picaddr.
        Assert.Equal(128 + a.Entries[1].piclenth, dds.Length);
        Assert.Equal(File.ReadAllBytes(pggs).Skip(a.Entries[1].picaddr).Take(a.Entries[1].piclenth), dds.Skip(128));
    }

    [Fact]
    public void ExportsOneTextureIntoFolder()
    {
        DdsArchive a = new DdsArchive(Sample());
        String outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        a.expdds(0, outDir);
        Assert.Equal(a.getpic(0), File.ReadAllBytes(Path.Combine(outDir, "car_body.dds")));
    }

    [Fact]
    public void ExportsAllTexturesIntoFolder()
    {
        DdsArchive a = new DdsArchive(Sample());
        String outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        a.expalldds(outDir);
        Assert.Equal(2, Directory.GetFiles(outDir).Length);
        Assert.Equal(a.getpic(1), File.ReadAllBytes(Path.Combine(outDir, "wheel.dds")));
    }

    [Fact]
    public void RefusesNameLeadingOutOfFolder()
    {
        DdsArchive a = new DdsArchive(Sample());
        String outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        // The name ../x would place the file at dir/x.dds, one level above outDir, so expdds must
        // throw before writing.
        a.Entries[0].name = "../x";
        IOException e = Assert.Throws<IOException>(() => a.expdds(0, outDir));
        Assert.Contains("Invalid texture name", e.Message);
        Assert.False(File.Exists(Path.Combine(dir, "x.dds")));
    }

    [Fact]
    public void RefusesDdsLargerThanTexture()
    {
        DdsArchive a = new DdsArchive(Sample());
        byte[] before = a.getpic(0);
        String dds = Path.Combine(dir, "big.dds");
        // One byte longer than header plus pixels must be refused, and the texture must stay as it
        // was.
        File.WriteAllBytes(dds, new byte[before.Length + 1]);
        Assert.False(a.impdds(0, dds));
        Assert.Equal(before, a.getpic(0));
    }

    [Fact]
    public void SavesImportedTextureAndKeepsNumberedBak()
    {
        String pggs = Sample();
        byte[] original = File.ReadAllBytes(pggs);
        DdsArchive a = new DdsArchive(pggs);
        byte[] dds = a.getpic(0);
        // Reversing only the bytes after the header keeps the length, so the import fits while the
        // pixels change.
        Array.Reverse(dds, 128, dds.Length - 128);
        String ddsFile = Path.Combine(dir, "edited.dds");
        File.WriteAllBytes(ddsFile, dds);
        Assert.True(a.impdds(0, ddsFile));
        a.SaveArchive(pggs, true);

        Assert.Equal(original, File.ReadAllBytes(pggs + ".0.bak"));
        DdsArchive b = new DdsArchive(pggs);
        Assert.Equal(dds, b.getpic(0));
        byte[] saved = File.ReadAllBytes(pggs);
        // Putting the original pixels back must restore the original file, so the save changed
        // nothing outside that texture.
        Array.Copy(original, a.Entries[0].picaddr, saved, a.Entries[0].picaddr, a.Entries[0].piclenth);
        Assert.Equal(original, saved);

        // .0.bak already exists, so this save must write .1.bak.
        b.SaveArchive(pggs, true);
        Assert.True(File.Exists(pggs + ".1.bak"));
    }

    [Fact]
    public void SaveKeepsBytesAfterLastTexture()
    {
        String pggs = Sample();
        // Bytes after the last texture must come through a save unchanged.
        File.AppendAllText(pggs, "tail");
        byte[] original = File.ReadAllBytes(pggs);
        new DdsArchive(pggs).SaveArchive(pggs, false);
        Assert.Equal(original, File.ReadAllBytes(pggs));
    }
}
