/*
 * Tests the backup bundle on the local disk. The tests write a bundle from a live store, read it
 * back and restore it, then check that the restored files match byte for byte. They also check
 * refusals: existing targets, manifest paths that leave the bundle folder, and manifests with a
 * wrong magic, a wrong version or trailing bytes.
 */
using LorrovexWire.IO;
using static BelvoNia.Storage.Tests.Check;

namespace BelvoNia.Storage.Tests;

public class VectorBackupTests
{
    private readonly LocalFileAccessPort _files = new();

    /// <summary>
    /// Positional fields: version, creation time in Unix milliseconds, 2 collections, 3 points,
    /// then the two relative paths. The defaults form a valid manifest, and each test overrides one
    /// field at a time.
    /// </summary>
    private static VectorBackupManifest Manifest(string primary = "store.mvec", string wal = "store.mvec.wal", ushort version = 1) =>
        new(version, 1_700_000_000_000, 2, 3, primary, wal);

    /// <summary>A live store: primary, WAL and one HNSW sidecar for collection 3.</summary>
    private static string LiveStore(TempDir dir)
    {
        string primary = dir.File("store.mvec");
        // The contents are arbitrary bytes, because the bundle copies files without parsing them.
        File.WriteAllBytes(primary, [1, 2, 3]);
        File.WriteAllBytes(primary + ".wal", [4, 5]);
        File.WriteAllBytes(primary + ".hnsw.3", [6]);
        return primary;
    }

    [Fact]
    public void Bundle_is_written_read_back_and_restored_byte_for_byte()
    {
        using var dir = new TempDir();
        string primary = LiveStore(dir);
        string root = dir.File("backup");

        Ok(VectorBackupBundle.TryWriteBundle(_files, root, primary, primary + ".wal", Manifest()));
        var (manifest, bundledPrimary, bundledWal) = Ok(VectorBackupBundle.TryReadBundle(_files, root));
        Assert.Equal((2ul, 3ul, 1_700_000_000_000L), (manifest.CollectionCount, manifest.PointCount, manifest.CreatedUnixMilliseconds));
        // The bundled paths are the backup root joined to the manifest's relative names.
        Assert.Equal((root + "/store.mvec", root + "/store.mvec.wal"), (bundledPrimary, bundledWal));

        string restored = dir.File("restored/store.mvec");
        Ok(VectorBackupBundle.TryMaterializeRestore(_files, bundledPrimary, bundledWal, restored, restored + ".wal"));
        // The ".hnsw.3" sidecar was never passed to the bundle calls, yet it must appear beside
        // the restored primary.
        foreach (string suffix in new[] { "", ".wal", ".hnsw.3" })
            Assert.Equal(File.ReadAllBytes(primary + suffix), File.ReadAllBytes(restored + suffix));
    }

    [Fact]
    public void Existing_targets_and_escaping_paths_are_refused()
    {
        using var dir = new TempDir();
        string primary = LiveStore(dir);
        string root = dir.File("backup");
        Ok(VectorBackupBundle.TryWriteBundle(_files, root, primary, primary + ".wal", Manifest()));
        // Writing a second time into the same root is refused with FileExists.
        Fails(VectorBackupBundle.TryWriteBundle(_files, root, primary, primary + ".wal", Manifest()), VectorErrors.FileExists);
        // The requested log target is the live log, which already exists. The restore is refused,
        // and the new primary must not be created either.
        Fails(VectorBackupBundle.TryMaterializeRestore(_files, primary, primary + ".wal", dir.File("new.mvec"), primary + ".wal"), VectorErrors.FileExists);
        Assert.False(File.Exists(dir.File("new.mvec")));

        // One path climbs out of the bundle with "..", and the other is absolute.
        foreach (VectorBackupManifest escaping in new[] { Manifest(primary: "../store.mvec"), Manifest(wal: "/tmp/store.mvec.wal") })
        {
            string other = dir.File("other-" + Guid.NewGuid().ToString("N"));
            Fails(VectorBackupBundle.TryWriteBundle(_files, other, primary, primary + ".wal", escaping), VectorErrors.Backup);
            // The escaping manifest is refused before the bundle folder is created.
            Assert.False(Directory.Exists(other));
            // The escaping manifest is planted in the good bundle, so the read side must refuse it
            // as well.
            File.WriteAllBytes(Path.Combine(root, VectorBackupFormatConstants.ManifestFileName), VectorBackupManifestCodec.Encode(escaping));
            Fails(VectorBackupBundle.TryReadBundle(_files, root), VectorErrors.Restore);
        }

        // The temp root holds no manifest, so reading it as a bundle fails.
        Fails(VectorBackupBundle.TryReadBundle(_files, dir.Root), VectorErrors.Restore);
    }

    [Fact]
    public void Manifest_codec_refuses_foreign_bytes()
    {
        byte[] good = VectorBackupManifestCodec.Encode(Manifest());
        Assert.Equal("store.mvec.wal", Ok(VectorBackupManifestCodec.TryDecode(good)).WalRelativePath);

        byte[] otherMagic = good.ToArray();
        otherMagic[0] = (byte)'X';
        // The cases are a changed first magic byte, version 2, and one extra trailing zero byte.
        foreach (byte[] bytes in new[] { otherMagic, VectorBackupManifestCodec.Encode(Manifest(version: 2)), [.. good, 0] })
            Fails(VectorBackupManifestCodec.TryDecode(bytes), VectorErrors.Restore);
    }
}
