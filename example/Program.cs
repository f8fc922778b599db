/*
 * Reads the pggs archive named first, lists each texture's index, name, DXT type and size, and
 * exports all of them as DDS files into the second argument's folder. Two extra arguments replace
 * the numbered texture with a DDS file and save over the archive.
 */
using System;
using System.IO;
using Dirt2_DDS_Tools;

class Program
{
    //用法：Example <pggs文件> <导出目录> [纹理序号 <dds文件>]
    static void Main(String[] args)
    {
        DdsArchive archive = new DdsArchive(args[0]);
        for (int i = 0; i < archive.flist.Length; i++)
        {
            DdsEntry e = archive.Entries[i];
            Console.WriteLine(i + " " + e.name + " DXT" + e.type + " Height=" + e.Height + " Width=" + e.Width);
        }
        Directory.CreateDirectory(args[1]);
        archive.expalldds(args[1]);
        Console.WriteLine("Exported " + archive.flist.Length + " textures to " + args[1]);
        if (args.Length > 3)
        {
            // impdds returns false for a DDS that does not fit, and then the archive is left
            // unsaved.
            if (archive.impdds(Convert.ToInt32(args[2]), args[3]))
            {
                archive.SaveArchive(args[0], true);
                Console.WriteLine("Imported " + args[3] + " and saved " + args[0]);
            }
            else
            {
                Console.WriteLine(args[3] + ": its size does not fit texture " + args[2]);
            }
        }
    }
}
