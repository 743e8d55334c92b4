// Stand-in for ZipStorer (not served by NuGet): the members GarvaRen calls, handing on to
// System.IO.Compression. Declared in the global namespace, where the program finds it.
using System.IO;
using System.IO.Compression;

public class ZipStorer
{
    public enum Compression : ushort { Store = 0, Deflate = 8 }

    private readonly ZipArchive archive;

    private ZipStorer(ZipArchive archive)
    {
        this.archive = archive;
    }

    public bool EncodeUTF8 { get; set; }

    public static ZipStorer Create(string filename, string comment)
    {
        return new ZipStorer(new ZipArchive(new FileStream(filename, FileMode.Create, FileAccess.ReadWrite), ZipArchiveMode.Create));
    }

    public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
    {
        ZipArchiveEntry entry = archive.CreateEntry(filenameInZip, method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
        entry.LastWriteTime = File.GetLastWriteTime(pathname);
        using (Stream source = File.OpenRead(pathname))
        using (Stream target = entry.Open())
        {
            source.CopyTo(target);
        }
    }

    public void Close()
    {
        archive.Dispose();
    }
}
