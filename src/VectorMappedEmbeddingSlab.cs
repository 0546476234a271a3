/*
 * Maps a slab file of dense float vectors into memory and exposes its payload by raw pointer, so
 * fixed-size rows can be read and, when opened writable, overwritten in place. TryOpen maps the
 * whole file, then TryBind pins a pointer and TryParseHeader checks the little-endian header and
 * builds the id-to-slot map. The constructor then records where the float payload starts. Row
 * access indexes that payload as slot times Dimensions floats, and the public row methods check
 * _base, which Dispose clears after releasing the pinned pointer. Growth and compaction leave the
 * mapped file as it is: they stream a new file with the same layout to another path and delete it
 * if writing fails.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace BelvoNia.Storage;

/// <summary>
/// Memory-mapped v0.6.3 slab opened during startup. <see cref="Floats"/> points directly at the
/// file's native-endian float payload. The caller must keep this instance alive until every view
/// over <see cref="Floats"/> is gone.
/// </summary>
public sealed class VectorMappedEmbeddingSlab : IDisposable
{
    /// <summary>
    /// Eight-byte tag that must match the start of a mapped file, and which both file writers emit
    /// first.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "SLAB1\0\0\0"u8;
    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly bool _writable;
    /// <summary>
    /// Pinned start of the mapped view, set from TryBind; it becomes null after Dispose, which is
    /// how the public row methods detect a disposed slab.
    /// </summary>
    private unsafe byte* _base;
    private bool _disposed;

    private unsafe VectorMappedEmbeddingSlab(MemoryMappedFile file, MemoryMappedViewAccessor view, byte* ptr,
        int dimensions, int nextSlot, int floatCount, int floatByteOffset,
        Dictionary<ulong, int> slots, bool writable, string path)
    {
        _file = file;
        _view = view;
        _writable = writable;
        _base = ptr;
        Dimensions = dimensions;
        NextSlot = nextSlot;
        FloatCount = floatCount;
        // The payload starts right after the 20-byte header and the 12-byte id entries, so with 2
        // entries it begins at ptr + 44.
        Floats = (nint)(ptr + floatByteOffset);
        Slots = slots;
        Path = path;
    }

    public int Dimensions { get; }
    /// <summary>
    /// Number of rows in the payload, so valid slots run from 0 to NextSlot - 1; Slots may map
    /// fewer ids than this, leaving some rows unreferenced.
    /// </summary>
    public int NextSlot { get; }
    public int FloatCount { get; }
    public nint Floats { get; }
    public IReadOnlyDictionary<ulong, int> Slots { get; }
    public string Path { get; }

    /// <summary>Optional side-car open. Invalid/missing/non-v0.6.3 files return <c>false</c>.</summary>
    public static bool TryOpen(string path, bool eagerWarmup, out VectorMappedEmbeddingSlab? slab)
        => TryOpen(path, eagerWarmup, writable: false, out slab);

    public static bool TryOpen(string path, bool eagerWarmup, bool writable, out VectorMappedEmbeddingSlab? slab)
    {
        slab = null;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        MemoryMappedFile? file = null;
        MemoryMappedViewAccessor? view = null;
        try
        {
            var access = writable ? MemoryMappedFileAccess.ReadWrite : MemoryMappedFileAccess.Read;
            file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, mapName: null, 0, access);
            view = file.CreateViewAccessor(0, 0, access); // whole file, never a fixed 10 GiB request
            return TryBind(file, view, eagerWarmup, writable, path, out slab);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Either handle may still be null when CreateFromFile or CreateViewAccessor threw;
            // exception types outside the filter are not caught here and propagate.
            view?.Dispose(); file?.Dispose(); return false;
        }
    }

    public unsafe bool TryCopySlot(int slot, Span<float> destination)
    {
        if (slot < 0 || slot >= NextSlot || destination.Length != Dimensions || _base == null) return false;
        // Row slot begins slot * Dimensions floats into the payload; with Dimensions 4, slot 2
        // copies floats 8 to 11.
        new ReadOnlySpan<float>((float*)Floats + (slot * Dimensions), Dimensions).CopyTo(destination);
        return true;
    }

    public unsafe bool TryWriteSlot(int slot, ReadOnlySpan<float> dense)
    {
        if (!_writable || slot < 0 || slot >= NextSlot || dense.Length != Dimensions || _base == null) return false;
        // The copy goes straight into the mapped view, so it changes the mapped file rather than a
        // private copy.
        dense.CopyTo(new Span<float>((float*)Floats + (slot * Dimensions), Dimensions));
        return true;
    }

    public unsafe bool TryWriteGrownFile(string destinationPath, ulong pointId, ReadOnlySpan<float> dense)
    {
        // An id already present in Slots is refused, so the grown file cannot hold that id twice.
        if (!_writable || dense.Length != Dimensions || _base == null || string.IsNullOrWhiteSpace(destinationPath)
            || Slots.ContainsKey(pointId)) return false;
        try
        {
            WriteGrownFile(destinationPath, pointId, dense);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A partly written destination file is deleted; the mapped source file was only read
            // and is left as it was.
            TryDeleteSidecar(destinationPath);
            return false;
        }
    }

    public unsafe bool TryWriteCompactedFile(string destinationPath, IReadOnlyDictionary<ulong, int> liveSlots)
    {
        // Compaction must drop at least one row: an empty live set, or one with NextSlot or more
        // ids, is refused.
        if (!_writable || _base == null || liveSlots is null || liveSlots.Count == 0
            || liveSlots.Count >= NextSlot || string.IsNullOrWhiteSpace(destinationPath)) return false;
        try
        {
            WriteCompactedFile(destinationPath, liveSlots);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDeleteSidecar(destinationPath);
            return false;
        }
    }

    public unsafe float[] CopyAllFloats()
    {
        // A null base marks a disposed slab, whose Floats address is no longer mapped.
        if (FloatCount == 0 || Floats == 0 || _base == null) return [];
        var values = GC.AllocateUninitializedArray<float>(FloatCount);
        new ReadOnlySpan<float>((void*)Floats, FloatCount).CopyTo(values);
        return values;
    }

    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_base != null)
        {
            // Releases the pointer pinned by AcquirePointer in TryBind before the view is
            // disposed; clearing _base makes later row calls return false or an empty array.
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _base = null;
        }
        _view.Dispose(); _file.Dispose();
    }

    private static unsafe bool TryBind(MemoryMappedFile file, MemoryMappedViewAccessor view, bool eagerWarmup,
        bool writable, string path, out VectorMappedEmbeddingSlab? slab)
    {
        slab = null; byte* ptr = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
        // On a bad header the handles are disposed right here, because a false result does not
        // reach the catch in TryOpen.
        if (ptr == null || !TryParseHeader(ptr, view.Capacity, out var parsed))
        {
            view.SafeMemoryMappedViewHandle.ReleasePointer(); view.Dispose(); file.Dispose(); return false;
        }
        if (eagerWarmup) TouchPages(ptr, view.Capacity);
        slab = new VectorMappedEmbeddingSlab(file, view, ptr, parsed.Dimensions, parsed.NextSlot, parsed.FloatCount,
            parsed.FloatByteOffset, parsed.Slots, writable, path);
        return true;
    }

    private void WriteGrownFile(string destinationPath, ulong pointId, ReadOnlySpan<float> dense)
    {
        // The new vector takes slot NextSlot, so a slab with 5 rows grows to 6 and the new id maps
        // to slot 5.
        var capacity = NextSlot + 1;
        var count = Slots.Count + 1;
        using var stream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None,
            64 * 1024, FileOptions.SequentialScan);
        Span<byte> prefix = stackalloc byte[12];
        stream.Write(Magic);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[..4], Dimensions); stream.Write(prefix[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[..4], capacity); stream.Write(prefix[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[..4], count); stream.Write(prefix[..4]);
        // Existing ids keep their slots, which stays valid because every existing row is copied
        // unchanged ahead of the new one.
        foreach (var (id, slot) in Slots)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(prefix[..8], id); stream.Write(prefix[..8]);
            BinaryPrimitives.WriteInt32LittleEndian(prefix[..4], slot); stream.Write(prefix[..4]);
        }
        BinaryPrimitives.WriteUInt64LittleEndian(prefix[..8], pointId); stream.Write(prefix[..8]);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[..4], NextSlot); stream.Write(prefix[..4]);
        // All existing rows go first and the new row goes last, which puts it at the slot NextSlot
        // written in its entry just above.
        WriteMappedFloats(stream);
        stream.Write(MemoryMarshal.AsBytes(dense));
    }

    private void WriteCompactedFile(string destinationPath, IReadOnlyDictionary<ulong, int> liveSlots)
    {
        var count = liveSlots.Count;
        using var stream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None,
            64 * 1024, FileOptions.SequentialScan);
        Span<byte> prefix = stackalloc byte[12];
        stream.Write(Magic);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[..4], Dimensions); stream.Write(prefix[..4]);
        // Row count and entry count are written as the same value, because the compacted file has
        // one row per live id.
        BinaryPrimitives.WriteInt32LittleEndian(prefix[..4], count); stream.Write(prefix[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[..4], count); stream.Write(prefix[..4]);
        // Live ids are renumbered 0, 1, 2 and so on in enumeration order; their old slot values
        // only pick which rows to copy.
        var slot = 0;
        foreach (var (id, _) in liveSlots)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(prefix[..8], id); stream.Write(prefix[..8]);
            BinaryPrimitives.WriteInt32LittleEndian(prefix[..4], slot); stream.Write(prefix[..4]);
            slot++;
        }
        // This second pass must enumerate liveSlots in the same order as the first pass, so that
        // row i holds the vector for the i-th entry.
        foreach (var (_, oldSlot) in liveSlots) WriteMappedSlot(stream, oldSlot);
    }

    private unsafe void WriteMappedSlot(Stream stream, int slot)
    {
        if (slot < 0 || slot >= NextSlot || Floats == 0) return;
        stream.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<float>((float*)Floats + (slot * Dimensions), Dimensions)));
    }

    private static void TryDeleteSidecar(string path)
    {
        // Only IOException is swallowed; any other failure from File.Delete escapes from the catch
        // block that called this.
        try { File.Delete(path); }
        catch (IOException) { }
    }

    private unsafe void WriteMappedFloats(Stream stream)
    {
        if (FloatCount == 0 || Floats == 0) return;
        var span = new ReadOnlySpan<byte>((byte*)Floats, FloatCount * sizeof(float));
        // The payload is written in 1 MiB pieces, so a 3.5 MiB payload takes four writes.
        const int chunk = 1 << 20;
        while (!span.IsEmpty)
        {
            var n = Math.Min(chunk, span.Length);
            stream.Write(span[..n]);
            span = span[n..];
        }
    }

    private static unsafe bool TryParseHeader(byte* ptr, long capacity, out ParsedHeader header)
    {
        header = default;
        // The fixed header is 20 bytes: the magic, dimensions, row count and entry count.
        if (capacity < 20) return false;
        // The span is capped at int.MaxValue bytes, so validation only sees that much of a larger
        // mapping.
        var data = new ReadOnlySpan<byte>(ptr, (int)Math.Min(capacity, int.MaxValue));
        if (!data[..8].SequenceEqual(Magic)) return false;
        var dimensions = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        var nextSlot = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(12, 4));
        var entries = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(16, 4));
        if (dimensions < 1 || nextSlot < 0 || entries < 0) return false;
        var offset = 20; var entryBytes = (long)entries * 12; var floatBytes = (long)nextSlot * dimensions * sizeof(float);
        // The sizes are computed in long. With 2 entries and 3 rows of 4 dimensions, the mapping
        // must hold at least 20 + 24 + 48 = 92 bytes.
        if (offset + entryBytes + floatBytes > data.Length) return false;
        var slots = new Dictionary<ulong, int>(entries);
        for (var i = 0; i < entries; i++)
        {
            var id = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset, 8)); offset += 8;
            var slot = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
            if (slot < 0 || slot >= nextSlot) return false;
            // If an id repeats, the later entry overwrites the earlier slot.
            slots[id] = slot;
        }
        // At this point the offset sits just past the last entry, which is exactly where the float
        // payload starts.
        header = new ParsedHeader(dimensions, nextSlot, nextSlot * dimensions, offset, slots);
        return true;
    }

    private static unsafe void TouchPages(byte* ptr, long length)
    {
        const int pageBytes = 4096;
        // Reading one byte per 4096-byte step faults each page in now rather than on first vector
        // access, and the final byte is then read as well.
        for (long offset = 0; offset < length; offset += pageBytes) _ = *(ptr + offset);
        if (length > 0) _ = *(ptr + length - 1);
    }
    private readonly record struct ParsedHeader(int Dimensions, int NextSlot, int FloatCount,
        int FloatByteOffset, Dictionary<ulong, int> Slots);
}
