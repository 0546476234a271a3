/*
 * Tests VectorPrimaryLoader on V1 images laid out by hand in this file. One image is loaded from
 * disk through the local port. Bad paths and bad images are checked through the in-memory port,
 * with each failure matched to its VectorErrors kind.
 */
using System.Buffers.Binary;
using BelvoNia.Abstractions;
using BelvoNia.Format;
using LorrovexWire.IO;
using static BelvoNia.Storage.Tests.Check;

namespace BelvoNia.Storage.Tests;

public class VectorPrimaryLoaderTests
{
    /// <summary>
    /// The second collection has nonzero metric and modality bytes, so the test checks that those
    /// fields survive a round trip.
    /// </summary>
    private static readonly VectorCatalogEntry[] Collections = [new(1, "docs", 2, 0, 0), new(2, "images", 3, 1, 2)];

    private static readonly VectorPointRecord[] Points = [new(10, 1, [1f, 2f]), new(11, 1, [3f, 4f]), new(20, 2, [5f, 6f, 7f])];

    /// <summary>Lays out a V1 image as any writer of the format would.</summary>
    private static byte[] Image(ushort version = 1)
    {
        using var ms = new MemoryStream();
        var word = new byte[4];
        void Entries(byte[][] entries)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(word, (uint)entries.Length);
            ms.Write(word);
            foreach (byte[] entry in entries)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(word, (uint)entry.Length);
                ms.Write(word);
                ms.Write(entry);
            }
        }

        ms.Write("MVPI"u8);
        BinaryPrimitives.WriteUInt16LittleEndian(word, version);
        // Only the first two bytes of word are written, which form the uint16 version.
        ms.Write(word, 0, 2);
        Entries([.. Collections.Select(VectorWalCodec.EncodeRegisterCollection)]);
        // Points are encoded without cells, matching the snapshot, which keeps only vectors.
        Entries([.. Points.Select(p => VectorWalCodec.EncodeUpsertPoint(p))]);
        return ms.ToArray();
    }

    [Fact]
    public void Loads_every_collection_and_point_of_a_disk_image()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.File("store.mvec"), Image());

        VectorPrimaryImage.Snapshot snapshot = Ok(VectorPrimaryLoader.TryLoad(new LocalFileAccessPort(), dir.File("store.mvec")));

        Assert.Equal(Collections, snapshot.Collections);
        // Points are compared field by field, because a record's float[] member compares by
        // reference, so equal vectors in distinct arrays would not match as records.
        Assert.Equal(Points.Select(p => (p.PointId, p.CollectionId)), snapshot.Points.Select(p => (p.PointId, p.CollectionId)));
        Assert.Equal(Points.Select(p => p.Dense), snapshot.Points.Select(p => p.Dense));
    }

    [Fact]
    public void Bad_paths_and_images_are_refused()
    {
        var files = new MemoryFileAccessPort();
        // A whitespace path fails with a Path error before any file lookup.
        Fails(VectorPrimaryLoader.TryLoad(files, " "), VectorErrors.Path);
        Fails(VectorPrimaryLoader.TryLoad(files, "missing.mvec"), VectorErrors.NotFound);

        byte[] otherMagic = Image();
        otherMagic[0] = (byte)'X';
        // Wrong magic, version 2, one trailing byte and a cut-off last byte must each fail as
        // PrimaryImage.
        foreach (byte[] image in new[] { otherMagic, Image(version: 2), [.. Image(), 0], Image()[..^1] })
        {
            files.WriteAllBytesAtomic("store.mvec", image);
            Fails(VectorPrimaryLoader.TryLoad(files, "store.mvec"), VectorErrors.PrimaryImage);
        }
    }
}
