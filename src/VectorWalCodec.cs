using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using Robotico.Result;
using Robotico.Result.Errors;
using BelvoNia.Abstractions;
using BelvoNia.Format;

namespace BelvoNia.Storage;

/// <summary>Binary encoders for <see cref="VectorWalOp"/> frames.</summary>
public static class VectorWalCodec
{
    /// <summary>Encode metadata for <see cref="VectorCatalogEntry"/> replay registration.</summary>
    public static byte[] EncodeRegisterCollection(VectorCatalogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        using MemoryStream ms = new();

        Span<byte> scratch = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), entry.CollectionId);
        ms.Write(scratch.Slice(0, 4));

        byte[] nameUtf8 = System.Text.Encoding.UTF8.GetBytes(entry.Name);
        // The name length is 16 bits, so names must stay at or under 65535 UTF-8 bytes to
        // round-trip.
        BinaryPrimitives.WriteUInt16LittleEndian(scratch.Slice(0, 2), (ushort)nameUtf8.Length);
        ms.Write(scratch.Slice(0, 2));
        ms.Write(nameUtf8);

        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), entry.Dimensions);
        ms.Write(scratch.Slice(0, 4));
        ms.WriteByte(entry.Metric);

        // Optional trailing Modality byte.
        // Frames without the trailing byte decode as Modality=0 (dense).
        ms.WriteByte(entry.Modality);

        return ms.ToArray();
    }

    /// <summary>Try decoding collection metadata emitted by <see cref="EncodeRegisterCollection"/>.</summary>
    public static Result<VectorCatalogEntry> TryDecodeRegisterCollection(ReadOnlySpan<byte> payload)
    {
        // 11 bytes is the smallest legacy frame: a 4-byte id, a 2-byte name length, an empty name,
        // 4-byte dimensions and a 1-byte metric. Frames at or above this size still go through the
        // name-length check below.
        if (payload.Length < 11)
        {
            return Result.Error<VectorCatalogEntry>(VectorErrors.WalFrame("RegisterCollection payload truncated."));
        }

        uint collectionId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4));
        ushort nameLen = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(4, 2));
        // Size of a frame without the trailing Modality byte, which is 11 + nameLen. For a 3-byte
        // name a legacy frame is 14 bytes and a current one is 15, so any byte at index `expected`
        // is read as the Modality.
        int expected = 2 + 4 + nameLen + 4 + 1;
        if (payload.Length < expected)
        {
            return Result.Error<VectorCatalogEntry>(VectorErrors.WalFrame("RegisterCollection name truncated."));
        }

        string name = System.Text.Encoding.UTF8.GetString(payload.Slice(6, nameLen));
        uint dimensions = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(6 + nameLen, 4));
        byte metric = payload[6 + nameLen + 4];

        // Modality is optional so legacy 11-byte frames keep decoding as dense (0).
        byte modality = payload.Length > expected ? payload[expected] : (byte)0;

        return Result.Success(new VectorCatalogEntry(collectionId, name, dimensions, metric, modality));
    }

    /// <summary>
    /// Encode a point upsert for <see cref="VectorWalOp.UpsertPoint"/>: point id, collection id, dense dims,
    /// the float32 vector, then a v2 typed payload cell block and a v2 sparse lexical block.
    /// Decoders treat a frame that ends after the vector or after the cells as having no payload or no sparse terms.
    /// </summary>
    public static byte[] EncodeUpsertPoint(
        VectorPointRecord point,
        IReadOnlyList<VectorPayloadCell>? cells = null,
        IReadOnlyList<(string term, float weight)>? sparseTerms = null)
    {
        ArgumentNullException.ThrowIfNull(point);
        ArgumentNullException.ThrowIfNull(point.Dense, nameof(point));

        using MemoryStream ms = new();
        Span<byte> scratch = stackalloc byte[8];

        BinaryPrimitives.WriteUInt64LittleEndian(scratch.Slice(0, 8), point.PointId);
        ms.Write(scratch.Slice(0, 8));

        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), point.CollectionId);
        ms.Write(scratch.Slice(0, 4));

        // The checked cast throws on overflow rather than writing a wrapped dimension count.
        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), checked((uint)point.Dense.Length));
        ms.Write(scratch.Slice(0, 4));

        foreach (float f in point.Dense)
        {
            BinaryPrimitives.WriteSingleLittleEndian(scratch.Slice(0, 4), f);
            ms.Write(scratch.Slice(0, 4));
        }

        // The encoder always writes both the cell block and the sparse block, even when they are
        // empty. The shorter layouts handled by the decoder therefore come only from frames
        // written without these blocks.
        VectorPayloadCellCodec.WriteCells(ms, cells ?? Array.Empty<VectorPayloadCell>());

        // v2 sparse tail.
        WriteSparseTrailer(ms, sparseTerms ?? Array.Empty<(string, float)>(), scratch);

        return ms.ToArray();
    }

    /// <summary>Try decoding <see cref="VectorWalOp.UpsertPoint"/> payloads.</summary>
    public static Result<(VectorPointRecord Point, ImmutableArray<VectorPayloadCell> Cells, ImmutableArray<(string term, float weight)> SparseTerms)> TryDecodeUpsertPoint(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 8 + 4 + 4)
        {
            return Result.Error<(VectorPointRecord Point, ImmutableArray<VectorPayloadCell> Cells, ImmutableArray<(string term, float weight)> SparseTerms)>(
                VectorErrors.WalFrame("UpsertPoint payload truncated."));
        }

        ulong pointId = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(0, 8));
        uint collectionId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8, 4));
        uint dim = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(12, 4));

        // Bounds dim by the bytes actually present before any float[] is allocated, so a corrupt
        // dimension field cannot force a huge allocation. For example, a 28-byte payload leaves 12
        // bytes after the 16-byte header, which allows at most 3 floats. A zero dimension is
        // rejected as well.
        if (dim == 0 || dim > (uint)((payload.Length - (8 + 4 + 4)) / 4))
        {
            return Result.Error<(VectorPointRecord Point, ImmutableArray<VectorPayloadCell> Cells, ImmutableArray<(string term, float weight)> SparseTerms)>(
                VectorErrors.WalFrame($"UpsertPoint length/dimension mismatch (dims={dim})."));
        }

        float[] data = new float[dim];
        int offset = 16;
        for (uint i = 0; i < dim; i++)
        {
            data[i] = BinaryPrimitives.ReadSingleLittleEndian(payload.Slice(offset, 4));
            offset += 4;
        }

        VectorPointRecord point = new(pointId, collectionId, data);

        // The frame ends right after the vector, so it has neither a cell block nor a sparse
        // block. It decodes with empty cells and empty sparse terms.
        if (offset == payload.Length)
        {
            return Result.Success((point, ImmutableArray<VectorPayloadCell>.Empty, ImmutableArray<(string term, float weight)>.Empty));
        }

        // TryReadCells moves offset past the cell block. The sparse trailer is read from the
        // offset it leaves, so the cell block must always come before the sparse block.
        Result<ImmutableArray<VectorPayloadCell>> cellDecode = VectorPayloadCellCodec.TryReadCells(payload, ref offset);
        if (!cellDecode.IsSuccess(out ImmutableArray<VectorPayloadCell> cells, out IError? cellErr))
        {
            return Result.Error<(VectorPointRecord Point, ImmutableArray<VectorPayloadCell> Cells, ImmutableArray<(string term, float weight)> SparseTerms)>(cellErr);
        }

        if (offset == payload.Length)
        {
            // Pre-sparse frame: cells then end of payload.
            return Result.Success((point, cells, ImmutableArray<(string term, float weight)>.Empty));
        }

        // Optional v2 sparse tail.
        Result<ImmutableArray<(string term, float weight)>> sparseDecode = TryReadSparseTrailer(payload, ref offset);
        if (!sparseDecode.IsSuccess(out ImmutableArray<(string term, float weight)> sparseTerms, out IError? sparseErr))
        {
            return Result.Error<(VectorPointRecord Point, ImmutableArray<VectorPayloadCell> Cells, ImmutableArray<(string term, float weight)> SparseTerms)>(sparseErr);
        }

        // Once a sparse block is present, the frame must end exactly at its last term. Any extra
        // bytes make the whole record fail instead of being ignored.
        if (offset != payload.Length)
        {
            return Result.Error<(VectorPointRecord Point, ImmutableArray<VectorPayloadCell> Cells, ImmutableArray<(string term, float weight)> SparseTerms)>(
                VectorErrors.WalFrame("UpsertPoint has trailing bytes after sparse."));
        }

        return Result.Success((point, cells, sparseTerms));
    }

    /// <summary>
    /// Trailer layout is a uint32 term count, then for each term a uint16 UTF-8 length, the term
    /// bytes and a float32 weight. The weights are written as given and are not checked for range
    /// or NaN.
    /// </summary>
    private static void WriteSparseTrailer(MemoryStream ms, IReadOnlyList<(string term, float weight)> terms, Span<byte> scratch)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), checked((uint)terms.Count));
        ms.Write(scratch.Slice(0, 4));

        foreach ((string term, float weight) in terms)
        {
            byte[] termBytes = System.Text.Encoding.UTF8.GetBytes(term);
            // The length prefix is 16 bits, so a term must stay at or under 65535 UTF-8 bytes for
            // the decoder to find the weight that follows it.
            BinaryPrimitives.WriteUInt16LittleEndian(scratch.Slice(0, 2), (ushort)termBytes.Length);
            ms.Write(scratch.Slice(0, 2));
            ms.Write(termBytes);

            BinaryPrimitives.WriteSingleLittleEndian(scratch.Slice(0, 4), weight);
            ms.Write(scratch.Slice(0, 4));
        }
    }

    private static Result<ImmutableArray<(string term, float weight)>> TryReadSparseTrailer(ReadOnlySpan<byte> payload, ref int offset)
    {
        // The count is required once the decoder gets here. A frame that ends after the cells
        // never reaches this method, because of the earlier offset checks.
        if (offset + 4 > payload.Length)
        {
            return Result.Error<ImmutableArray<(string term, float weight)>>(
                VectorErrors.WalFrame("UpsertPoint sparse count truncated."));
        }

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset, 4));
        offset += 4;

        // Each term occupies at least a 2-byte length prefix and a 4-byte weight.
        if (count > (uint)((payload.Length - offset) / (2 + 4)))
        {
            return Result.Error<ImmutableArray<(string term, float weight)>>(
                VectorErrors.WalFrame("UpsertPoint sparse count exceeds payload."));
        }

        // Safe to cast to int and use as capacity, because the check above already capped count by
        // the remaining bytes divided by 6. For example, 20 remaining bytes allow at most 3 terms.
        ImmutableArray<(string term, float weight)>.Builder builder = ImmutableArray.CreateBuilder<(string term, float weight)>((int)count);
        for (uint i = 0; i < count; i++)
        {
            if (offset + 2 > payload.Length)
            {
                return Result.Error<ImmutableArray<(string term, float weight)>>(
                    VectorErrors.WalFrame($"UpsertPoint sparse term {i} truncated."));
            }

            ushort termLen = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset, 2));
            offset += 2;

            // Checks the term bytes and the 4-byte weight together, so neither slice below can run
            // past the end of the payload.
            if (offset + termLen + 4 > payload.Length)
            {
                return Result.Error<ImmutableArray<(string term, float weight)>>(
                    VectorErrors.WalFrame($"UpsertPoint sparse term {i} payload truncated."));
            }

            string term = System.Text.Encoding.UTF8.GetString(payload.Slice(offset, termLen));
            offset += termLen;

            float weight = BinaryPrimitives.ReadSingleLittleEndian(payload.Slice(offset, 4));
            offset += 4;

            builder.Add((term, weight));
        }

        return Result.Success(builder.ToImmutable());
    }

    /// <summary>
    /// Encode a point delete. Legacy layout (collection-less, back-compat for v1/v2 WAL replay) is just the 8-byte
    /// id. A scoped delete appends a little-endian uint32 collection id.
    /// </summary>
    public static byte[] EncodeDeletePoint(ulong pointId, uint? collectionId = null)
    {
        // A null collection id keeps the 8-byte legacy layout. The decoder tells the two layouts
        // apart only by length, 8 or 12 bytes.
        if (collectionId is null)
        {
            byte[] legacy = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(legacy, pointId);
            return legacy;
        }

        byte[] buf = new byte[8 + 4];
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(0, 8), pointId);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(8, 4), collectionId.Value);
        return buf;
    }

    /// <summary>
    /// Decode a point-delete payload into (pointId, collectionId?). 8 bytes = legacy collection-less (returns null);
    /// 12 bytes = scoped delete carrying the collection id.
    /// </summary>
    public static Result<(ulong PointId, uint? CollectionId)> TryDecodeDeletePoint(ReadOnlySpan<byte> payload)
    {
        // Exact lengths only. Any payload other than 8 or 12 bytes is a framing error rather than
        // being read in part.
        if (payload.Length == 8)
        {
            return Result.Success((BinaryPrimitives.ReadUInt64LittleEndian(payload), (uint?)null));
        }

        if (payload.Length == 8 + 4)
        {
            ulong pointId = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(0, 8));
            uint collectionId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8, 4));
            return Result.Success((pointId, (uint?)collectionId));
        }

        return Result.Error<(ulong, uint?)>(VectorErrors.WalFrame("DeletePoint payload must be 8 or 12 bytes."));
    }

    /// <summary>Encode a collection drop (4-byte collection id).</summary>
    public static byte[] EncodeDropCollection(uint collectionId)
    {
        byte[] buf = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(buf, collectionId);
        return buf;
    }

    /// <summary>Try decoding <see cref="VectorWalOp.DropCollection"/> payloads.</summary>
    public static Result<uint> TryDecodeDropCollection(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 4)
        {
            return Result.Error<uint>(VectorErrors.WalFrame("DropCollection payload must be 4 bytes."));
        }

        return Result.Success(BinaryPrimitives.ReadUInt32LittleEndian(payload));
    }

    // Payload schema-on-write WAL records.

    /// <summary>Encode a <see cref="VectorWalOp.DefinePayloadField"/> payload (collectionId, fieldName, kind).</summary>
    public static byte[] EncodeDefinePayloadField(uint collectionId, string fieldName, VectorPayloadKind kind)
    {
        // Whitespace-only or empty field names are rejected here, so a decoded zero-length name
        // can come only from some other producer.
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        using MemoryStream ms = new();
        Span<byte> scratch = stackalloc byte[8];

        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), collectionId);
        ms.Write(scratch.Slice(0, 4));

        byte[] nameUtf8 = System.Text.Encoding.UTF8.GetBytes(fieldName);
        // Frame is 4 + 2 + nameLen + 1 bytes. The decoder requires exactly this length, so extra
        // trailing bytes make it fail.
        BinaryPrimitives.WriteUInt16LittleEndian(scratch.Slice(0, 2), (ushort)nameUtf8.Length);
        ms.Write(scratch.Slice(0, 2));
        ms.Write(nameUtf8);

        ms.WriteByte((byte)kind);

        return ms.ToArray();
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.DefinePayloadField"/> payload.</summary>
    public static Result<VectorPayloadSchemaEntry> TryDecodeDefinePayloadField(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 4 + 2 + 1)
        {
            return Result.Error<VectorPayloadSchemaEntry>(VectorErrors.WalFrame("DefinePayloadField truncated."));
        }

        uint collectionId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4));
        ushort nameLen = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(4, 2));

        // For a 5-byte field name the frame must be exactly 12 bytes. The kind byte is the last
        // byte and is cast without a range check.
        if (payload.Length != 4 + 2 + nameLen + 1)
        {
            return Result.Error<VectorPayloadSchemaEntry>(VectorErrors.WalFrame("DefinePayloadField length mismatch."));
        }

        string fieldName = System.Text.Encoding.UTF8.GetString(payload.Slice(6, nameLen));
        VectorPayloadKind kind = (VectorPayloadKind)payload[4 + 2 + nameLen];
        return Result.Success(new VectorPayloadSchemaEntry(collectionId, fieldName, kind));
    }

    /// <summary>Encode a <see cref="VectorWalOp.CreatePayloadIndex"/> payload (collectionId, fieldName).</summary>
    public static byte[] EncodeCreatePayloadIndex(uint collectionId, string fieldName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        using MemoryStream ms = new();
        Span<byte> scratch = stackalloc byte[8];

        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), collectionId);
        ms.Write(scratch.Slice(0, 4));

        byte[] nameUtf8 = System.Text.Encoding.UTF8.GetBytes(fieldName);
        BinaryPrimitives.WriteUInt16LittleEndian(scratch.Slice(0, 2), (ushort)nameUtf8.Length);
        ms.Write(scratch.Slice(0, 2));
        ms.Write(nameUtf8);

        return ms.ToArray();
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.CreatePayloadIndex"/> payload.</summary>
    public static Result<(uint CollectionId, string FieldName)> TryDecodeCreatePayloadIndex(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 4 + 2)
        {
            return Result.Error<(uint, string)>(VectorErrors.WalFrame("CreatePayloadIndex truncated."));
        }

        uint collectionId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4));
        ushort nameLen = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(4, 2));

        // No trailing bytes are allowed. For a 5-byte name the frame is exactly 11 bytes.
        if (payload.Length != 4 + 2 + nameLen)
        {
            return Result.Error<(uint, string)>(VectorErrors.WalFrame("CreatePayloadIndex length mismatch."));
        }

        string fieldName = System.Text.Encoding.UTF8.GetString(payload.Slice(6, nameLen));
        return Result.Success((collectionId, fieldName));
    }

    /// <summary>
    /// Per-collection HNSW hyper-parameters. Encoded as <c>uint32 collectionId, int32 m, int32 efConstruction,
    /// int32 efSearch, int32 flags</c> (20 bytes). The flags bitmask carries the hnswlib
    /// <see cref="VectorCollectionHnswOptions.ExtendCandidates"/> / <see cref="VectorCollectionHnswOptions.ExtendPrune"/>
    /// / <see cref="VectorCollectionHnswOptions.KeepPrunedConnections"/> switches. Older 16-byte frames decode with all
    /// flags cleared, so existing replay streams stay binary-compatible.
    /// </summary>
    public static byte[] EncodeConfigureHnsw(uint collectionId, int m, int efConstruction, int efSearch, bool extendCandidates = false, bool extendPrune = false, bool keepPrunedConnections = false)
    {
        // Always writes the 20-byte layout. The flags word is zero when no switch is set, which
        // decodes the same as a legacy 16-byte frame.
        byte[] buf = new byte[20];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), collectionId);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(4, 4), m);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(8, 4), efConstruction);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(12, 4), efSearch);
        int flags =
            (extendCandidates ? ConfigureHnswFlagExtendCandidates : 0)
            | (extendPrune ? ConfigureHnswFlagExtendPrune : 0)
            | (keepPrunedConnections ? ConfigureHnswFlagKeepPruned : 0);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(16, 4), flags);
        return buf;
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.ConfigureHnsw"/> payload (16-byte legacy or 20-byte with flags).</summary>
    public static Result<(uint CollectionId, int M, int EfConstruction, int EfSearch, bool ExtendCandidates, bool ExtendPrune, bool KeepPrunedConnections)> TryDecodeConfigureHnsw(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 16 && payload.Length != 20)
        {
            return Result.Error<(uint, int, int, int, bool, bool, bool)>(VectorErrors.WalFrame("ConfigureHnsw payload must be 16 or 20 bytes."));
        }

        // Legacy 16-byte frames have no flags word, so all three switches decode as false. Flag
        // bits above bit 2 are ignored.
        int flags = payload.Length == 20 ? BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(16, 4)) : 0;
        return Result.Success((
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(4, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(12, 4)),
            (flags & ConfigureHnswFlagExtendCandidates) != 0,
            (flags & ConfigureHnswFlagExtendPrune) != 0,
            (flags & ConfigureHnswFlagKeepPruned) != 0));
    }

    /// <summary>Flag bit 0 of <see cref="EncodeConfigureHnsw"/>: extend the candidate set by the 2-hop neighbours.</summary>
    public const int ConfigureHnswFlagExtendCandidates = 0b001;

    /// <summary>Flag bit 1 of <see cref="EncodeConfigureHnsw"/>: extend during prune with the candidates' own neighbours.</summary>
    public const int ConfigureHnswFlagExtendPrune = 0b010;

    /// <summary>Flag bit 2 of <see cref="EncodeConfigureHnsw"/>: keep pruned links in place if capacity permits.</summary>
    public const int ConfigureHnswFlagKeepPruned = 0b100;

    /// <summary>Encode the ANN index-readiness toggle (<see cref="VectorWalOp.SetAnnReady"/>): collectionId + ready byte.</summary>
    public static byte[] EncodeSetAnnReady(uint collectionId, bool ready)
    {
        byte[] buf = new byte[5];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), collectionId);
        buf[4] = ready ? (byte)1 : (byte)0;
        return buf;
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.SetAnnReady"/> payload.</summary>
    public static Result<(uint CollectionId, bool Ready)> TryDecodeSetAnnReady(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 5)
        {
            return Result.Error<(uint, bool)>(VectorErrors.WalFrame("SetAnnReady payload must be 5 bytes."));
        }

        // Any nonzero ready byte decodes as true. The encoder writes only 0 or 1.
        return Result.Success((BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4)), payload[4] != 0));
    }

    /// <summary>
    /// Encode the per-collection IVF-PQ parameters (<see cref="VectorWalOp.ConfigureIvf"/>): collectionId, nlist,
    /// nprobe, subspaces, codebookSize, residual flag (21 bytes). The ANN-family selector for the IVF-PQ family.
    /// </summary>
    public static byte[] EncodeConfigureIvf(uint collectionId, int nlist, int nprobe, int subspaces, int codebookSize, bool residual)
    {
        // Fixed size of 21 bytes: five 4-byte fields and one residual byte. Any nonzero residual
        // byte decodes as true.
        byte[] buf = new byte[21];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), collectionId);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(4, 4), nlist);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(8, 4), nprobe);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(12, 4), subspaces);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(16, 4), codebookSize);
        buf[20] = residual ? (byte)1 : (byte)0;
        return buf;
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.ConfigureIvf"/> payload.</summary>
    public static Result<(uint CollectionId, int Nlist, int Nprobe, int Subspaces, int CodebookSize, bool Residual)> TryDecodeConfigureIvf(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 21)
        {
            return Result.Error<(uint, int, int, int, int, bool)>(VectorErrors.WalFrame("ConfigureIvf payload must be 21 bytes."));
        }

        return Result.Success((
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(4, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(12, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(16, 4)),
            payload[20] != 0));
    }

    /// <summary>Encode a <see cref="VectorWalOp.RegisterTenant"/> payload (tenantId, name, maxRamBytes, maxQps, maxStorageBytes, defaultTtlMs[, maxConcurrentOps]).</summary>
    public static byte[] EncodeRegisterTenant(uint tenantId, string name, long maxRamBytes, double maxQps, long maxStorageBytes, long defaultTtlMilliseconds = 0, int maxConcurrentOps = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        using MemoryStream ms = new();
        Span<byte> scratch = stackalloc byte[8];

        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), tenantId);
        ms.Write(scratch.Slice(0, 4));

        // Like the other name fields, this uses a 16-bit UTF-8 length prefix.
        byte[] nameUtf8 = System.Text.Encoding.UTF8.GetBytes(name);
        BinaryPrimitives.WriteUInt16LittleEndian(scratch.Slice(0, 2), (ushort)nameUtf8.Length);
        ms.Write(scratch.Slice(0, 2));
        ms.Write(nameUtf8);

        BinaryPrimitives.WriteInt64LittleEndian(scratch.Slice(0, 8), maxRamBytes);
        ms.Write(scratch.Slice(0, 8));

        BinaryPrimitives.WriteDoubleLittleEndian(scratch.Slice(0, 8), maxQps);
        ms.Write(scratch.Slice(0, 8));

        BinaryPrimitives.WriteInt64LittleEndian(scratch.Slice(0, 8), maxStorageBytes);
        ms.Write(scratch.Slice(0, 8));

        // v2: the default point TTL rides as an 8-byte tail so legacy 30-byte frames keep decoding.
        BinaryPrimitives.WriteInt64LittleEndian(scratch.Slice(0, 8), defaultTtlMilliseconds);
        ms.Write(scratch.Slice(0, 8));

        // Max concurrent ops ride as a trailing 4-byte int32; legacy 38-byte frames
        // without it decode as unlimited concurrency.
        BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), maxConcurrentOps);
        ms.Write(scratch.Slice(0, 4));

        return ms.ToArray();
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.RegisterTenant"/> payload.</summary>
    public static Result<(uint TenantId, string Name, long MaxRamBytes, double MaxQps, long MaxStorageBytes, long DefaultTtlMilliseconds, int MaxConcurrentOps)> TryDecodeRegisterTenant(ReadOnlySpan<byte> payload)
    {
        // 30 bytes is the smallest legacy frame, which has an empty name. The exact-length check
        // below decides which version the frame is.
        if (payload.Length < 30)
        {
            return Result.Error<(uint, string, long, double, long, long, int)>(VectorErrors.WalFrame("RegisterTenant payload truncated."));
        }

        uint tenantId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4));
        ushort nameLen = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(4, 2));
        // v2 frame = legacy + 8-byte default TTL; v3 adds a 4-byte max-concurrent-ops tail.
        int expected = 2 + 4 + nameLen + (8 * 3);
        bool v1 = payload.Length == expected;
        bool v2 = payload.Length == expected + 8;
        bool v3 = payload.Length == expected + 12;
        if (!v1 && !v2 && !v3)
        {
            return Result.Error<(uint, string, long, double, long, long, int)>(VectorErrors.WalFrame("RegisterTenant length mismatch."));
        }

        string name = System.Text.Encoding.UTF8.GetString(payload.Slice(6, nameLen));
        int o = 6 + nameLen;
        long maxRamBytes = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(o, 8));
        double maxQps = BinaryPrimitives.ReadDoubleLittleEndian(payload.Slice(o + 8, 8));
        long maxStorageBytes = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(o + 16, 8));
        // Fields missing from shorter frames decode as 0. For the concurrency field, 0 means
        // unlimited, per the encoder's comment.
        long defaultTtlMilliseconds = v2 || v3 ? BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(o + 24, 8)) : 0;
        int maxConcurrentOps = v3 ? BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(o + 32, 4)) : 0;

        return Result.Success((tenantId, name, maxRamBytes, maxQps, maxStorageBytes, defaultTtlMilliseconds, maxConcurrentOps));
    }

    /// <summary>Encode a <see cref="VectorWalOp.SetTenantBudgets"/> payload (tenantId, maxRamBytes, maxQps, maxStorageBytes[, defaultTtlMs[, maxConcurrentOps]]).</summary>
    public static byte[] EncodeSetTenantBudgets(uint tenantId, long maxRamBytes, double maxQps, long maxStorageBytes, long defaultTtlMilliseconds = 0, int maxConcurrentOps = 0)
    {
        // Always 40 bytes. The offsets are 0 id, 4 ram, 12 qps, 20 storage, 28 TTL and 36 max
        // concurrent ops, and the decoder reads the same offsets.
        byte[] buf = new byte[4 + 8 + 8 + 8 + 8 + 4];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), tenantId);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(4, 8), maxRamBytes);
        BinaryPrimitives.WriteDoubleLittleEndian(buf.AsSpan(12, 8), maxQps);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(20, 8), maxStorageBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(28, 8), defaultTtlMilliseconds);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(36, 4), maxConcurrentOps);
        return buf;
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.SetTenantBudgets"/> payload (28-byte legacy, 36-byte with default TTL, or 40-byte adding the max-concurrent-ops tail).</summary>
    public static Result<(uint TenantId, long MaxRamBytes, double MaxQps, long MaxStorageBytes, long DefaultTtlMilliseconds, int MaxConcurrentOps)> TryDecodeSetTenantBudgets(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 28 && payload.Length != 36 && payload.Length != 40)
        {
            return Result.Error<(uint, long, double, long, long, int)>(VectorErrors.WalFrame("SetTenantBudgets payload must be 28, 36, or 40 bytes."));
        }

        return Result.Success((
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(4, 8)),
            BinaryPrimitives.ReadDoubleLittleEndian(payload.Slice(12, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(20, 8)),
            payload.Length >= 36 ? BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(28, 8)) : 0,
            payload.Length == 40 ? BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(36, 4)) : 0));
    }

    /// <summary>Encode a <see cref="VectorWalOp.SetCostMode"/> payload (single cost-mode byte).</summary>
    public static byte[] EncodeSetCostMode(byte mode) => [mode];

    /// <summary>Try decoding a <see cref="VectorWalOp.SetCostMode"/> payload (1 byte).</summary>
    public static Result<byte> TryDecodeSetCostMode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 1)
        {
            return Result.Error<byte>(VectorErrors.WalFrame("SetCostMode payload must be 1 byte."));
        }

        return Result.Success(payload[0]);
    }

    /// <summary>
    /// Encode a multi-row soft-delete (<see cref="VectorWalOp.DeletePoints"/>). Legacy layout (collection-less):
    /// uint32 count + count × uint64 point ids. Scoped layout: uint32 count + count × (uint64 pointId +
    /// uint32 collectionId). The payload length for the count disambiguates the two.
    /// </summary>
    public static byte[] EncodeDeletePoints(IReadOnlyList<ulong> pointIds)
    {
        // Passes a null collection id, so this overload always produces the legacy 8-byte-stride
        // layout.
        return EncodeDeletePoints(pointIds, null);
    }

    /// <summary>
    /// Encode a multi-row soft-delete spanning multiple collections from <c>(collectionId, pointId)</c> keys. This is
    /// the "all-or-nothing across collections" primitive: every key carries its collection id so a committed
    /// batch replays atomically even when it touches several collections.
    /// </summary>
    public static byte[] EncodeDeletePoints(IReadOnlyList<(uint CollectionId, ulong PointId)> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // Stride is 12 bytes: an 8-byte point id followed by a 4-byte collection id. Two keys take
        // 4 + 24 = 28 bytes.
        byte[] buf = new byte[4 + (keys.Count * (8 + 4))];
        // The checked cast throws if the key count cannot fit the uint32 count field.
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), checked((uint)keys.Count));

        for (int i = 0; i < keys.Count; i++)
        {
            int o = 4 + (i * (8 + 4));
            BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o, 8), keys[i].PointId);
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(o + 8, 4), keys[i].CollectionId);
        }

        return buf;
    }

    /// <summary>
    /// Encode a multi-row soft-delete carrying a single collection id from bare point ids (the streaming path uses
    /// the per-key overload; this overload remains for collection-scoped builders/tests).
    /// Legacy collection-less layout is used only when <paramref name="collectionId"/> is
    /// <see langword="null"/> (rare external WAL producers); callers with a real id use the scoped layout.
    /// </summary>
    public static byte[] EncodeDeletePoints(IReadOnlyList<ulong> pointIds, uint? collectionId)
    {
        ArgumentNullException.ThrowIfNull(pointIds);

        // Legacy stride is 8 and scoped stride is 12. With 2 ids the payload is 20 bytes legacy or
        // 28 bytes scoped, and the decoder uses that length to pick the layout.
        int stride = collectionId is null ? 8 : (8 + 4);
        byte[] buf = new byte[4 + (pointIds.Count * stride)];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), checked((uint)pointIds.Count));

        for (int i = 0; i < pointIds.Count; i++)
        {
            int o = 4 + (i * stride);
            BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(o, 8), pointIds[i]);
            if (collectionId is not null)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(o + 8, 4), collectionId.Value);
            }
        }

        return buf;
    }

    /// <summary>
    /// Decode a multi-row soft-delete payload into <c>(pointId, collectionId?)</c> pairs. The collection id is null for
    /// legacy collection-less frames and present for scoped frames.
    /// </summary>
    public static Result<ImmutableArray<(ulong PointId, uint? CollectionId)>> TryDecodeDeletePoints(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 4)
        {
            return Result.Error<ImmutableArray<(ulong, uint?)>>(VectorErrors.WalFrame("DeletePoints payload truncated."));
        }

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4));

        // The layout is inferred from the count and the total length alone. With count 0 both
        // tests match a 4-byte payload, and legacy wins, which yields an empty array.
        // The products are taken in long so a corrupt count cannot wrap past the length check.
        bool legacy = payload.Length == 4 + ((long)count * 8);
        bool scoped = payload.Length == 4 + ((long)count * (8 + 4));
        if (!legacy && !scoped)
        {
            return Result.Error<ImmutableArray<(ulong, uint?)>>(VectorErrors.WalFrame("DeletePoints length mismatch."));
        }

        // Reached only when exactly one layout, or the zero-count case, matched the length. Every
        // slice in ReadDeletePoints therefore stays inside the payload.
        return Result.Success(ReadDeletePoints(payload, count, scoped: !legacy));
    }

    private static ImmutableArray<(ulong PointId, uint? CollectionId)> ReadDeletePoints(ReadOnlySpan<byte> payload, uint count, bool scoped)
    {
        int stride = scoped ? 12 : 8;
        ImmutableArray<(ulong, uint?)>.Builder builder = ImmutableArray.CreateBuilder<(ulong, uint?)>((int)count);
        for (int i = 0; i < count; i++)
        {
            int o = 4 + (i * stride);
            ulong pointId = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(o, 8));
            // Legacy entries carry a null collection id, so callers must handle unscoped deletes.
            uint? cid = scoped ? BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(o + 8, 4)) : null;
            builder.Add((pointId, cid));
        }

        return builder.ToImmutable();
    }

    /// <summary>Encode a <see cref="VectorWalOp.BindCollectionTenant"/> payload (collectionId, tenantId).</summary>
    public static byte[] EncodeBindCollectionTenant(uint collectionId, uint tenantId)
    {
        byte[] buf = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), collectionId);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(4, 4), tenantId);
        return buf;
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.BindCollectionTenant"/> payload (8 bytes).</summary>
    public static Result<(uint CollectionId, uint TenantId)> TryDecodeBindCollectionTenant(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 8)
        {
            return Result.Error<(uint, uint)>(VectorErrors.WalFrame("BindCollectionTenant payload must be 8 bytes."));
        }

        return Result.Success((
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4))));
    }

    /// <summary>Encode a <see cref="VectorWalOp.ConfigureDiskAnn"/> payload (collectionId, maxDegree, alpha, beamWidth, subspaces, codebookSize).</summary>
    public static byte[] EncodeConfigureDiskAnn(uint collectionId, int maxDegree, float alpha, int beamWidth, int subspaces, int codebookSize)
    {
        // Fixed size of 24 bytes. Alpha is the only float field and sits at offset 8, between
        // maxDegree and beamWidth.
        byte[] buf = new byte[4 + 4 + 4 + 4 + 4 + 4];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), collectionId);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(4, 4), maxDegree);
        BinaryPrimitives.WriteSingleLittleEndian(buf.AsSpan(8, 4), alpha);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(12, 4), beamWidth);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(16, 4), subspaces);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(20, 4), codebookSize);
        return buf;
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.ConfigureDiskAnn"/> payload (24 bytes).</summary>
    public static Result<(uint CollectionId, int MaxDegree, float Alpha, int BeamWidth, int Subspaces, int CodebookSize)> TryDecodeConfigureDiskAnn(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 24)
        {
            return Result.Error<(uint, int, float, int, int, int)>(VectorErrors.WalFrame("ConfigureDiskAnn payload must be 24 bytes."));
        }

        return Result.Success((
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(4, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(payload.Slice(8, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(12, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(16, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(20, 4))));
    }

    /// <summary>Encode a <see cref="VectorWalOp.SetCollectionTier"/> payload (uint32 collectionId, byte tier, byte warmupPolicy).</summary>
    public static byte[] EncodeSetCollectionTier(uint collectionId, byte tier, byte warmupPolicy)
    {
        // Fixed size of 6 bytes. Tier and warmupPolicy are raw bytes and are not checked against
        // any enum here.
        byte[] buf = new byte[4 + 1 + 1];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), collectionId);
        buf[4] = tier;
        buf[5] = warmupPolicy;
        return buf;
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.SetCollectionTier"/> payload (6 bytes).</summary>
    public static Result<(uint CollectionId, byte Tier, byte WarmupPolicy)> TryDecodeSetCollectionTier(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 6)
        {
            return Result.Error<(uint, byte, byte)>(VectorErrors.WalFrame("SetCollectionTier payload must be 6 bytes."));
        }

        return Result.Success((
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4)),
            payload[4],
            payload[5]));
    }

    /// <summary>Encode a <see cref="VectorWalOp.SetCollectionMemoryBudget"/> payload (uint32 collectionId, int64 maxAnnResidentBytes).</summary>
    public static byte[] EncodeSetCollectionMemoryBudget(uint collectionId, long maxAnnResidentBytes)
    {
        // Fixed size of 12 bytes. The budget is written as given, including zero or negative
        // values.
        byte[] buf = new byte[4 + 8];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(0, 4), collectionId);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(4, 8), maxAnnResidentBytes);
        return buf;
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.SetCollectionMemoryBudget"/> payload (12 bytes).</summary>
    public static Result<(uint CollectionId, long MaxAnnResidentBytes)> TryDecodeSetCollectionMemoryBudget(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 12)
        {
            return Result.Error<(uint, long)>(VectorErrors.WalFrame("SetCollectionMemoryBudget payload must be 12 bytes."));
        }

        return Result.Success((
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(0, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(4, 8))));
    }

    /// <summary>
    /// Encode a per-point TTL expiry (<see cref="VectorWalOp.SetPointExpiry"/>). Legacy layout is
    /// ulong pointId + int64 expiresAtUnixMilliseconds. The scoped layout appends uint32 collectionId
    /// after pointId for multi-collection-safe replay.
    /// </summary>
    public static byte[] EncodeSetPointExpiry(ulong pointId, long expiresAtUnixMilliseconds, uint? collectionId = null)
    {
        // A null collection id writes the 16-byte legacy layout. Otherwise the collection id sits
        // between the point id and the expiry, giving 20 bytes.
        if (collectionId is null)
        {
            byte[] legacy = new byte[8 + 8];
            BinaryPrimitives.WriteUInt64LittleEndian(legacy.AsSpan(0, 8), pointId);
            BinaryPrimitives.WriteInt64LittleEndian(legacy.AsSpan(8, 8), expiresAtUnixMilliseconds);
            return legacy;
        }

        byte[] buf = new byte[8 + 4 + 8];
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(0, 8), pointId);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(8, 4), collectionId.Value);
        BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(12, 8), expiresAtUnixMilliseconds);
        return buf;
    }

    /// <summary>Try decoding a <see cref="VectorWalOp.SetPointExpiry"/> payload (16 bytes legacy, 20 scoped).</summary>
    public static Result<(ulong PointId, long ExpiresAtUnixMilliseconds, uint? CollectionId)> TryDecodeSetPointExpiry(ReadOnlySpan<byte> payload)
    {
        if (payload.Length == 8 + 8)
        {
            ulong pointId = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(0, 8));
            long expiresAt = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(8, 8));
            return Result.Success((pointId, expiresAt, (uint?)null));
        }

        // In the scoped layout the expiry moves from offset 8 to offset 12. The two layouts are
        // told apart only by length.
        if (payload.Length == 8 + 4 + 8)
        {
            ulong pointId = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(0, 8));
            uint collectionId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8, 4));
            long expiresAt = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(12, 8));
            return Result.Success((pointId, expiresAt, (uint?)collectionId));
        }

        return Result.Error<(ulong, long, uint?)>(VectorErrors.WalFrame("SetPointExpiry payload must be 16 or 20 bytes."));
    }
}
