// Stand-in for the self-extracting setup archive (a 7-Zip SFX, a host program that is not rebuilt here). Its payload
// is a zip appended to this program after the marker "SFXPAYLOAD" and the zip's length (8 bytes, little-endian); an
// Authenticode signature may follow. Run with -d"<dir>" -s it extracts the payload into <dir>; without a payload or a
// folder it exits 2.
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

class SetupArchive
{
    static int Main(string[] args)
    {
        string folder = null;
        foreach (string arg in args)
            if (arg.StartsWith("-d"))
                folder = arg.Substring(2).Trim('"');
        byte[] self = File.ReadAllBytes(Assembly.GetEntryAssembly().Location);
        byte[] marker = Encoding.ASCII.GetBytes("SFXPAYLOAD");
        int start = indexOf(self, marker);
        if (folder == null || start < 0)
            return 2;
        start += marker.Length;
        int length = (int)BitConverter.ToInt64(self, start);
        using (var zip = new ZipArchive(new MemoryStream(self, start + 8, length)))
        {
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string path = Path.Combine(folder, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (entry.Name.Length > 0)
                    entry.ExtractToFile(path, true);
            }
        }
        return 0;
    }

    static int indexOf(byte[] data, byte[] part)
    {
        for (int i = 0; i + part.Length <= data.Length; i++)
        {
            int j = 0;
            while (j < part.Length && data[i + j] == part[j])
                j++;
            if (j == part.Length)
                return i;
        }
        return -1;
    }
}
