using System.Buffers.Binary;
using System.Collections.Immutable;
using BelvoNia.Abstractions;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format;

/// <summary>
/// The V1 primary image, little-endian: magic <c>MVPI</c>, uint16 version, a uint32 collection
/// count and each collection as a uint32 length and a RegisterCollection payload, then a uint32
/// point count and each point as a uint32 length and an UpsertPoint payload. The entries reuse the
/// log's payload layouts, so the image and the log decode with one codec.
/// </summary>
public static class VectorPrimaryImage
{
    private const ushort FormatVersion = 1;

    private static ReadOnlySpan<byte> Magic => "MVPI"u8;

    /// <summary>What a primary image holds.</summary>
    public sealed record Snapshot(ImmutableArray<VectorCatalogEntry> Collections, ImmutableArray<VectorPointRecord> Points);

    public static Result<Snapshot> TryDecode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 6 || !bytes[..4].SequenceEqual(Magic))
            return Malformed("Primary image magic mismatch (expected MVPI).");
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(4, 2));
        if (version != FormatVersion)
            return Malformed($"Unsupported primary image version {version}. Hint: only v1 is supported.");

        int offset = 6;
        if (!TryReadEntries(bytes, ref offset, "collection", VectorWalCodec.TryDecodeRegisterCollection).IsSuccess(out var collections, out IError? error))
            return Result.Error<Snapshot>(error);
        if (!TryReadEntries(bytes, ref offset, "point", VectorWalCodec.TryDecodeUpsertPoint).IsSuccess(out var points, out error))
            return Result.Error<Snapshot>(error);
        if (offset != bytes.Length)
            return Malformed($"Primary image has {bytes.Length - offset} trailing byte(s).");

        // The image keeps each point's vector; its payload cells and sparse terms are not part of
        // the snapshot.
        return Result.Success(new Snapshot(collections, [.. points.Select(p => p.Point)]));
    }

    private delegate Result<T> EntryDecoder<T>(ReadOnlySpan<byte> payload);

    /// <summary>Reads a uint32 count and that many length-prefixed entries, each through <paramref name="decode"/>.</summary>
    private static Result<ImmutableArray<T>> TryReadEntries<T>(ReadOnlySpan<byte> bytes, ref int offset, string label, EntryDecoder<T> decode)
    {
        if (!TryReadUInt32(bytes, ref offset, out uint count))
            return Result.Error<ImmutableArray<T>>(VectorErrors.PrimaryImage($"Primary image {label} count truncated."));

        // The builder starts empty rather than sized by the count, which comes from the file.
        ImmutableArray<T>.Builder builder = ImmutableArray.CreateBuilder<T>();
        for (uint i = 0; i < count; i++)
        {
            if (!TryReadUInt32(bytes, ref offset, out uint length) || length > (uint)(bytes.Length - offset))
                return Result.Error<ImmutableArray<T>>(VectorErrors.PrimaryImage($"Primary image {label} {i} truncated."));
            ReadOnlySpan<byte> entry = bytes.Slice(offset, (int)length);
            offset += (int)length;
            if (!decode(entry).IsSuccess(out T item, out IError? error))
                return Result.Error<ImmutableArray<T>>(VectorErrors.PrimaryImage($"Primary image {label} {i}: {error.Message}"));
            builder.Add(item);
        }

        return Result.Success(builder.ToImmutable());
    }

    private static bool TryReadUInt32(ReadOnlySpan<byte> bytes, ref int offset, out uint value)
    {
        value = 0;
        if (offset + 4 > bytes.Length) return false;
        value = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;
        return true;
    }

    private static Result<Snapshot> Malformed(string message) => Result.Error<Snapshot>(VectorErrors.PrimaryImage(message));
}
