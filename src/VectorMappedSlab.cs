using System.IO.MemoryMappedFiles;

namespace BelvoNia.Storage;

/// <summary>Diagnostic physical memory-map helper; primary loading remains store-owned (no second owner).</summary>
public static class VectorMappedSlab
{
    /// <summary>Optionally pre-touches mapped pages; returns false if file missing or empty.</summary>
    public static bool TryMapPhysical(string path, bool eagerWarmup)
    {
        // An empty file cannot be mapped, so it is refused before CreateFromFile throws.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || new FileInfo(path).Length == 0) return false;
        // Read-only mapping of the whole file; a length of 0 maps the file's actual size.
        using var mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, mapName: null, 0, MemoryMappedFileAccess.Read);
        using var accessor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        if (!eagerWarmup) return true;
        var len = accessor.Capacity;
        // Touches one byte per 4 KiB and the last byte so every page is faulted in; the mapping is
        // closed on return, so this only warms the OS cache.
        long stride = 4096;
        for (long offset = 0; offset < len; offset += stride)
            accessor.ReadByte(offset);
        if (len > 0) accessor.ReadByte(len - 1);
        return true;
    }
}
