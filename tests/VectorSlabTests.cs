/*
 * Tests the memory-mapped embedding slab on a file built by hand here. The tests read slots, write
 * a slot in place, and write grown and compacted copies. They check that malformed files, writes
 * through read-only slabs and growth with a duplicate point are refused, and that a disposed slab
 * yields no floats. A last test maps an existing and a missing file.
 */
using System.Buffers.Binary;

namespace BelvoNia.Storage.Tests;

public class VectorSlabTests
{
    /// <summary>
    /// Twelve floats, 0 to 11, fill the three 4-dimension slots in order.
    /// </summary>
    private static readonly float[] Floats = [.. Enumerable.Range(0, 12).Select(i => (float)i)];

    /// <summary>A SLAB1 file of 3 slots of 4 dimensions; point 100 holds slot 0 and point 200 slot 2.</summary>
    private static string Slab(TempDir dir, int slotOfSecond = 2)
    {
        // The layout is a 20-byte header (8-byte magic and three int32 values: 4, 3 and 2), then
        // two 12-byte entries, then 12 floats. That is 20 + 24 + 48 = 92 bytes.
        var bytes = new byte[20 + (2 * 12) + (Floats.Length * 4)];
        "SLAB1\0\0\0"u8.CopyTo(bytes);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), 4);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12), 3);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 2);
        // Each entry is a uint64 point id followed by its int32 slot, at offsets 20 and 32.
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(20), 100);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(28), 0);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(32), 200);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40), slotOfSecond);
        for (int i = 0; i < Floats.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(44 + (i * 4)), Floats[i]);
        string path = dir.File("store.mvec.slab.1");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static float[] Vector(VectorMappedEmbeddingSlab slab, ulong pointId)
    {
        var vector = new float[slab.Dimensions];
        // Slots maps a point id to its slot; an id that is absent throws KeyNotFoundException.
        Assert.True(slab.TryCopySlot(slab.Slots[pointId], vector));
        return vector;
    }

    private static VectorMappedEmbeddingSlab Open(string path, bool writable = false)
    {
        Assert.True(VectorMappedEmbeddingSlab.TryOpen(path, eagerWarmup: true, writable, out VectorMappedEmbeddingSlab? slab));
        return slab!;
    }

    [Fact]
    public void Slab_reads_writes_grows_and_compacts()
    {
        using var dir = new TempDir();
        string path = Slab(dir);
        using (VectorMappedEmbeddingSlab slab = Open(path))
        {
            Assert.Equal([0f, 1f, 2f, 3f], Vector(slab, 100));
            // Slot 2 starts at float 8 (2 × 4), so point 200 reads 8 to 11.
            Assert.Equal([8f, 9f, 10f, 11f], Vector(slab, 200));
            Assert.Equal(Floats, slab.CopyAllFloats());
        }

        using (VectorMappedEmbeddingSlab slab = Open(path, writable: true))
        {
            // Slot 2 is overwritten in place; the change is seen when the slab is reopened below.
            Assert.True(slab.TryWriteSlot(2, [-1f, -2f, -3f, -4f]));
            // The grown copy adds point 300 in a new slot: NextSlot becomes 4 and Slots holds 3
            // entries.
            Assert.True(slab.TryWriteGrownFile(dir.File("grown"), 300, [7f, 7f, 7f, 7f]));
            // The compacted copy keeps only point 200 and moves its vector into slot 0.
            Assert.True(slab.TryWriteCompactedFile(dir.File("compacted"), new Dictionary<ulong, int> { [200] = 2 }));
        }

        using (VectorMappedEmbeddingSlab slab = Open(path))
            Assert.Equal([-1f, -2f, -3f, -4f], Vector(slab, 200));
        using (VectorMappedEmbeddingSlab grown = Open(dir.File("grown")))
        {
            Assert.Equal((4, 3), (grown.NextSlot, grown.Slots.Count));
            Assert.Equal([7f, 7f, 7f, 7f], Vector(grown, 300));
            Assert.Equal([-1f, -2f, -3f, -4f], Vector(grown, 200));
        }

        using VectorMappedEmbeddingSlab compacted = Open(dir.File("compacted"));
        Assert.Equal(new Dictionary<ulong, int> { [200] = 0 }, compacted.Slots);
        Assert.Equal([-1f, -2f, -3f, -4f], compacted.CopyAllFloats());
    }

    [Fact]
    public void Bad_files_and_refused_writes()
    {
        using var dir = new TempDir();
        // Slot 3 is past the three slots of the file, so opening it fails.
        string path = Slab(dir, slotOfSecond: 3);
        Assert.False(VectorMappedEmbeddingSlab.TryOpen(path, false, out _));
        File.WriteAllBytes(dir.File("empty"), []);
        Assert.False(VectorMappedEmbeddingSlab.TryOpen(dir.File("empty"), false, out _));
        path = Slab(dir);
        byte[] badMagic = File.ReadAllBytes(path);
        badMagic[0] = (byte)'X';
        File.WriteAllBytes(dir.File("bad"), badMagic);
        Assert.False(VectorMappedEmbeddingSlab.TryOpen(dir.File("bad"), false, out _));

        using (VectorMappedEmbeddingSlab readOnly = Open(path))
        {
            Assert.False(readOnly.TryWriteSlot(0, [1f, 1f, 1f, 1f]));
            Assert.False(readOnly.TryWriteGrownFile(dir.File("grown"), 300, [1f, 1f, 1f, 1f]));
        }

        VectorMappedEmbeddingSlab disposed = Open(path);
        disposed.Dispose();
        // After Dispose, CopyAllFloats returns an empty array instead of throwing.
        Assert.Empty(disposed.CopyAllFloats());

        using VectorMappedEmbeddingSlab writable = Open(path, writable: true);
        // Point 100 is already in the slab, so growing with it is refused and no file is written.
        Assert.False(writable.TryWriteGrownFile(dir.File("grown"), 100, [1f, 1f, 1f, 1f]));
        Assert.False(File.Exists(dir.File("grown")));
    }

    [Fact]
    public void Physical_map_needs_an_existing_file()
    {
        using var dir = new TempDir();
        string path = Slab(dir);
        // Mapping succeeds with or without warm-up; a missing file returns false.
        Assert.True(VectorMappedSlab.TryMapPhysical(path, eagerWarmup: false));
        Assert.True(VectorMappedSlab.TryMapPhysical(path, eagerWarmup: true));
        Assert.False(VectorMappedSlab.TryMapPhysical(dir.File("missing"), eagerWarmup: true));
    }
}
