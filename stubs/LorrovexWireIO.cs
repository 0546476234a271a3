// Stand-in for the outside library LorrovexWire.IO, which no package registry serves: the file
// port the storage layer writes and reads through, and its local-disk implementation.
namespace LorrovexWire.IO;

/// <summary>Whole-file operations the storage layer needs; callers choose the store behind them.</summary>
public interface IFileAccessPort
{
    bool FileExists(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>Replaces the file so that a reader sees either the old bytes or the new ones.</summary>
    void WriteAllBytesAtomic(string path, byte[] bytes);

    void AppendAllBytes(string path, byte[] bytes);

    long GetFileLengthBytes(string path);
}

/// <summary><see cref="IFileAccessPort"/> on the local file system.</summary>
public sealed class LocalFileAccessPort : IFileAccessPort
{
    public bool FileExists(string path) => File.Exists(path);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void WriteAllBytesAtomic(string path, byte[] bytes)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The bytes go to a file beside the target, which is then renamed over it: a rename within
        // one folder is atomic, so a reader never sees half a file.
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, full, overwrite: true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }

    public void AppendAllBytes(string path, byte[] bytes)
    {
        using FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(bytes);
    }

    public long GetFileLengthBytes(string path) => new FileInfo(path).Length;
}
