/*
 * Copies a vector store's primary file, its WAL file and any per-collection sidecar files into a
 * backup directory, and records them in a binary manifest. Later it reads that manifest back to
 * find the files and copy them to a fresh restore location. VectorBackupManifestCodec turns a
 * VectorBackupManifest into the byte layout that VectorBackupBundle writes last, and TryReadBundle
 * needs that manifest before it returns any paths. Manifest paths are relative and are joined to
 * the root with VectorBackupPaths.Combine. Both writing and reading reject rooted paths and paths
 * with a '..' segment.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using BelvoNia;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Storage;

public static class VectorBackupFormatConstants
{
    /// <summary>
    /// Number of leading bytes the decoder compares against Magic, so it must stay equal to
    /// Magic.Length.
    /// </summary>
    public const int MagicByteLength = 4;

    public static readonly byte[] Magic = "MVB1"u8.ToArray();

    /// <summary>
    /// TryDecode rejects a manifest carrying any other version value.
    /// </summary>
    public const ushort FormatVersion = 1;

    public const string ManifestFileName = "backup.manifest";

    public const string DefaultPrimaryFileName = "store.mvec";

    public const string DefaultWalFileName = "store.mvec.wal";
}

/// <summary>
/// Immutable value holder whose constructor does no checks. The codec rejects blank paths on
/// decode, and VectorBackupBundle rejects non-relative ones.
/// </summary>
public sealed class VectorBackupManifest(
    ushort formatVersion,
    long createdUnixMilliseconds,
    ulong collectionCount,
    ulong pointCount,
    string primaryRelativePath,
    string walRelativePath)
{
    public ushort FormatVersion { get; } = formatVersion;

    public long CreatedUnixMilliseconds { get; } = createdUnixMilliseconds;

    public ulong CollectionCount { get; } = collectionCount;

    public ulong PointCount { get; } = pointCount;

    public string PrimaryRelativePath { get; } = primaryRelativePath;

    public string WalRelativePath { get; } = walRelativePath;
}

public static class VectorBackupManifestCodec
{
    /// <summary>
    /// Writes little-endian fields in this order: magic, version, two reserved zero bytes, creation
    /// time, collection count, point count, then the two length-prefixed paths. With the default
    /// file names this gives 32 + (2+10) + (2+14) = 60 bytes.
    /// </summary>
    public static byte[] Encode(VectorBackupManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        using MemoryStream ms = new();
        // One 8-byte buffer is reused for every field, since the widest field is 8 bytes.
        Span<byte> scratch = stackalloc byte[8];
        ms.Write(VectorBackupFormatConstants.Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], manifest.FormatVersion);
        ms.Write(scratch[..2]);
        // Reserved 16-bit slot written as zero; TryDecode steps over it without reading it.
        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], 0);
        ms.Write(scratch[..2]);
        BinaryPrimitives.WriteInt64LittleEndian(scratch[..8], manifest.CreatedUnixMilliseconds);
        ms.Write(scratch[..8]);
        BinaryPrimitives.WriteUInt64LittleEndian(scratch[..8], manifest.CollectionCount);
        ms.Write(scratch[..8]);
        BinaryPrimitives.WriteUInt64LittleEndian(scratch[..8], manifest.PointCount);
        ms.Write(scratch[..8]);
        WriteUtf8(ms, scratch, manifest.PrimaryRelativePath);
        WriteUtf8(ms, scratch, manifest.WalRelativePath);
        return ms.ToArray();
    }

    /// <summary>
    /// Reads fields in the same order Encode writes them, using a running offset. It returns the
    /// first error met, so a bad magic is reported before a bad version.
    /// </summary>
    public static Result<VectorBackupManifest> TryDecode(ReadOnlySpan<byte> bytes)
    {
        // 32 is the fixed header: 4 magic + 2 version + 2 reserved + 8 + 8 + 8. The
        // variable-length strings are bounds-checked separately in TryReadUtf8.
        if (bytes.Length < 32)
        {
            return Result.Error<VectorBackupManifest>(VectorErrors.Restore("Backup manifest truncated. Hint: incomplete MVB1 bundle."));
        }

        if (!bytes[..VectorBackupFormatConstants.MagicByteLength].SequenceEqual(VectorBackupFormatConstants.Magic))
        {
            return Result.Error<VectorBackupManifest>(VectorErrors.Restore("Backup manifest magic mismatch (expected MVB1)."));
        }

        int offset = VectorBackupFormatConstants.MagicByteLength;
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
        offset += 2;
        if (version != VectorBackupFormatConstants.FormatVersion)
        {
            return Result.Error<VectorBackupManifest>(VectorErrors.Restore($"Unsupported backup manifest version {version}. Hint: only v1 is supported."));
        }

        // Skips the reserved slot.
        offset += 2;
        long created = BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(offset, 8));
        offset += 8;
        ulong collections = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(offset, 8));
        offset += 8;
        ulong points = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(offset, 8));
        offset += 8;
        Result<string> primaryResult = TryReadUtf8(bytes, ref offset);
        if (!primaryResult.IsSuccess(out string primary, out IError? primaryError))
        {
            return Result.Error<VectorBackupManifest>(primaryError!);
        }

        Result<string> walResult = TryReadUtf8(bytes, ref offset);
        if (!walResult.IsSuccess(out string wal, out IError? walError))
        {
            return Result.Error<VectorBackupManifest>(walError!);
        }

        // Both strings are parsed by now, so any leftover byte means the bundle was written in
        // another layout and is refused.
        if (offset != bytes.Length)
        {
            return Result.Error<VectorBackupManifest>(VectorErrors.Restore($"Backup manifest has {bytes.Length - offset} trailing byte(s)."));
        }

        return Result.Success(new VectorBackupManifest(version, created, collections, points, primary, wal));
    }

    /// <summary>
    /// Writes a 2-byte little-endian byte count followed by the raw UTF-8 bytes, with no
    /// terminator.
    /// </summary>
    private static void WriteUtf8(MemoryStream ms, Span<byte> scratch, string value)
    {
        byte[] data = Encoding.UTF8.GetBytes(value);
        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], (ushort)data.Length);
        ms.Write(scratch[..2]);
        ms.Write(data);
    }

    /// <summary>
    /// Advances offset through the caller's ref. For a 10-byte path at offset 32, offset ends at
    /// 44, where the next string starts.
    /// </summary>
    private static Result<string> TryReadUtf8(ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset + 2 > bytes.Length)
        {
            return Result.Error<string>(VectorErrors.Restore("Backup manifest string truncated."));
        }

        ushort length = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
        offset += 2;
        // Checks the declared length against the remaining bytes before slicing, so a bad prefix
        // returns an error instead of throwing.
        if (offset + length > bytes.Length)
        {
            return Result.Error<string>(VectorErrors.Restore("Backup manifest string payload truncated."));
        }

        string value = Encoding.UTF8.GetString(bytes.Slice(offset, length));
        offset += length;
        // Rejects empty or whitespace-only paths, since both strings read here are file paths.
        if (string.IsNullOrWhiteSpace(value))
        {
            return Result.Error<string>(VectorErrors.Restore("Backup manifest path must be non-empty."));
        }

        return Result.Success(value);
    }
}

public static class VectorBackupPaths
{
    /// <summary>
    /// Drops trailing slashes from the root and always joins with '/'. For example, "/backups/" and
    /// "store.mvec" give "/backups/store.mvec".
    /// </summary>
    public static string Combine(string root, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        return root.TrimEnd('/', '\\') + "/" + fileName;
    }
}

public static class VectorBackupBundle
{
    /// <summary>
    /// Copies the primary file, then the WAL file, then the sidecars, and writes the manifest only
    /// after all of them succeed. A root without a manifest therefore fails TryReadBundle. If a
    /// later step fails, files already copied stay in place.
    /// </summary>
    public static Result TryWriteBundle(IFileAccessPort files, string backupRoot, string primaryPath, string walPath, VectorBackupManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(manifest);

        string manifestPath = VectorBackupPaths.Combine(backupRoot, VectorBackupFormatConstants.ManifestFileName);
        string primaryDest = VectorBackupPaths.Combine(backupRoot, manifest.PrimaryRelativePath);
        string walDest = VectorBackupPaths.Combine(backupRoot, manifest.WalRelativePath);

        // Checked before any file is touched, so a manifest path such as "../x" never reaches a
        // write.
        if (!IsBundleRelativePath(manifest.PrimaryRelativePath) || !IsBundleRelativePath(manifest.WalRelativePath))
        {
            return Result.Error(VectorErrors.Backup("Backup manifest paths must be relative to the backup root."));
        }

        // Refuses to overwrite if any one of the three target files exists. Sidecar targets are
        // not part of this check.
        if (files.FileExists(manifestPath) || files.FileExists(primaryDest) || files.FileExists(walDest))
        {
            return Result.Error(VectorErrors.FileExists($"Backup root already contains bundle files under '{backupRoot}'. Hint: choose an empty directory."));
        }

        Result primaryCopy = TryCopyFile(files, primaryPath, primaryDest, "primary");
        if (primaryCopy.IsError(out IError? primaryError))
        {
            return Result.Error(primaryError!);
        }

        Result walCopy = TryCopyFile(files, walPath, walDest, "wal");
        if (walCopy.IsError(out IError? walError))
        {
            return Result.Error(walError!);
        }

        Result annCopy = TryCopyAnnSidecars(files, primaryPath, primaryDest);
        if (annCopy.IsError(out IError? annError))
        {
            return Result.Error(annError!);
        }

        // Manifest write failures are caught here, separately from the copy helpers, and turned
        // into a Backup error.
        try
        {
            files.WriteAllBytesAtomic(manifestPath, VectorBackupManifestCodec.Encode(manifest));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.Backup(ex.Message));
        }

        return Result.Success();
    }

    /// <summary>
    /// Returns the decoded manifest together with the primary and WAL paths resolved against
    /// backupRoot. Read and decode failures, including I/O exceptions from reading the manifest,
    /// come back as Restore errors.
    /// </summary>
    public static Result<(VectorBackupManifest Manifest, string PrimaryPath, string WalPath)> TryReadBundle(IFileAccessPort files, string backupRoot)
    {
        ArgumentNullException.ThrowIfNull(files);
        string manifestPath = VectorBackupPaths.Combine(backupRoot, VectorBackupFormatConstants.ManifestFileName);
        if (!files.FileExists(manifestPath))
        {
            return Result.Error<(VectorBackupManifest, string, string)>(VectorErrors.Restore($"Backup manifest not found at '{manifestPath}'. Hint: pass the bundle root."));
        }

        try
        {
            byte[] manifestBytes = files.ReadAllBytes(manifestPath);
            Result<VectorBackupManifest> decoded = VectorBackupManifestCodec.TryDecode(manifestBytes);
            if (!decoded.IsSuccess(out VectorBackupManifest? manifest, out IError? decodeError))
            {
                return Result.Error<(VectorBackupManifest, string, string)>(decodeError!);
            }

            string primaryPath = VectorBackupPaths.Combine(backupRoot, manifest!.PrimaryRelativePath);
            string walPath = VectorBackupPaths.Combine(backupRoot, manifest.WalRelativePath);
            // Repeats the writer's relative-path rule, because the manifest bytes on disk may not
            // have come from TryWriteBundle.
            if (!IsBundleRelativePath(manifest.PrimaryRelativePath) || !IsBundleRelativePath(manifest.WalRelativePath))
            {
                return Result.Error<(VectorBackupManifest, string, string)>(VectorErrors.Restore("Backup manifest paths must be relative to the bundle root."));
            }

            // Only the primary and WAL files are required here; sidecars are optional and are
            // looked for at copy time.
            if (!files.FileExists(primaryPath) || !files.FileExists(walPath))
            {
                return Result.Error<(VectorBackupManifest, string, string)>(VectorErrors.Restore("Backup bundle missing primary or WAL file named in the manifest."));
            }

            return Result.Success((manifest, primaryPath, walPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<(VectorBackupManifest, string, string)>(VectorErrors.Restore(ex.Message));
        }
    }

    /// <summary>
    /// Copies an already located primary/WAL pair, plus any sidecars found next to the source
    /// primary, to new paths. The two destinations are checked first so that no existing file is
    /// overwritten.
    /// </summary>
    public static Result TryMaterializeRestore(
        IFileAccessPort files,
        string sourcePrimary,
        string sourceWal,
        string destPrimary,
        string destWal)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Either destination existing stops the restore, though the message names only the primary
        // path.
        if (files.FileExists(destPrimary) || files.FileExists(destWal))
        {
            return Result.Error(VectorErrors.FileExists($"Restore destination already exists ('{destPrimary}'). Hint: choose a new path."));
        }

        Result primaryCopy = TryCopyFile(files, sourcePrimary, destPrimary, "restore primary");
        if (primaryCopy.IsError(out IError? primaryError))
        {
            return Result.Error(primaryError!);
        }

        Result walCopy = TryCopyFile(files, sourceWal, destWal, "restore wal");
        if (walCopy.IsError(out IError? walError))
        {
            return Result.Error(walError!);
        }

        return TryCopyAnnSidecars(files, sourcePrimary, destPrimary);
    }

    /// <summary>
    /// Tries collection ids 0 through 255 with three suffixes each, which is 768 existence checks.
    /// Missing sidecars are skipped, and only a failed copy stops the loop.
    /// </summary>
    public static Result TryCopyAnnSidecars(IFileAccessPort files, string sourcePrimary, string destPrimary)
    {
        ArgumentNullException.ThrowIfNull(files);
        for (uint collection = 0; collection < 256u; collection++)
        {
            Result optional = TryCopyOptional(files, sourcePrimary, destPrimary, collection);
            if (optional.IsError(out IError? err))
            {
                return Result.Error(err!);
            }
        }

        return Result.Success();
    }

    private static Result TryCopyOptional(IFileAccessPort files, string sourcePrimary, string destPrimary, uint collectionId)
    {
        string[] suffixes = [".hnsw.", ".diskann.", ".slab."];
        foreach (string suffix in suffixes)
        {
            // Sidecar names are built by appending, for example "store.mvec" becomes
            // "store.mvec.hnsw.3", and the destination gets the same suffix.
            string candidate = sourcePrimary + suffix + collectionId;
            if (!files.FileExists(candidate))
            {
                continue;
            }

            string dest = destPrimary + suffix + collectionId;
            Result copied = TryCopyFile(files, candidate, dest, "ann sidecar");
            if (copied.IsError(out IError? err))
            {
                return Result.Error(err!);
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Rejects rooted paths, paths with a leading slash, and any path with a segment exactly equal
    /// to "..". So "sub/../x" is rejected while "a..b/x" is accepted.
    /// </summary>
    private static bool IsBundleRelativePath(string relativePath)
    {
        if (Path.IsPathRooted(relativePath) || relativePath.StartsWith('/') || relativePath.StartsWith('\\'))
        {
            return false;
        }

        foreach (string segment in relativePath.Split('/', '\\'))
        {
            if (segment == "..")
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads the whole source into memory and writes it to dest in one call. The label only
    /// prefixes error messages so callers can tell which copy failed.
    /// </summary>
    private static Result TryCopyFile(IFileAccessPort files, string source, string dest, string label)
    {
        try
        {
            if (!files.FileExists(source))
            {
                return Result.Error(VectorErrors.Backup($"{label} source missing: '{source}'. Hint: ensure the live store is open."));
            }

            byte[] bytes = files.ReadAllBytes(source);
            files.WriteAllBytesAtomic(dest, bytes);
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.Backup($"{label} copy failed: {ex.Message}"));
        }
    }
}
