/*
 * Round-trips every WAL record payload through VectorWalCodec's static encoders and decoders. It
 * then checks shorter payloads from older layouts and malformed ones. Ok unwraps a successful
 * decode so its value can be compared, and Fails asserts that the decode failed with the given
 * error. A payload that stops where an older layout ends decodes with its missing trailing fields
 * as zero, false, null or empty. A cut inside a field, an unknown cell kind, a cell count past the
 * payload and trailing bytes all fail as WAL frame errors.
 */
using BelvoNia.Abstractions;
using static BelvoNia.Storage.Tests.Check;
using static BelvoNia.Storage.VectorWalCodec;

namespace BelvoNia.Storage.Tests;

public class VectorWalCodecTests
{
    /// <summary>
    /// One cell of each of the four payload kinds, including a negative Int64 and text with a
    /// non-ASCII character, so a round trip checks each value encoding.
    /// </summary>
    private static readonly VectorPayloadCell[] Cells =
    [
        new("title", VectorPayloadKind.Text, "héllo"),
        new("year", VectorPayloadKind.Int64, -2026L),
        new("score", VectorPayloadKind.Float64, 0.25),
        new("live", VectorPayloadKind.Bool, true),
    ];

    // 8-byte id, 4-byte collection, 4-byte dimensions, then two floats.
    private const int VectorEnd = 16 + (2 * 4);

    /// <summary>
    /// Shared encoded upsert with a dense vector, all four cells and two sparse pairs; later tests
    /// slice it or patch copies of it at fixed offsets, so its layout matters to the whole file.
    /// </summary>
    private static readonly byte[] Upsert = EncodeUpsertPoint(new VectorPointRecord(9, 7, [1f, -2f]), Cells, [("a", 0.5f), ("b", 2f)]);

    [Fact]
    public void Collection_and_point_records_round_trip()
    {
        var entry = new VectorCatalogEntry(7, "docs", 4, 2, 1);
        Assert.Equal(entry, Ok(TryDecodeRegisterCollection(EncodeRegisterCollection(entry))));
        Assert.Equal(7u, Ok(TryDecodeDropCollection(EncodeDropCollection(7))));

        // Cells and sparse pairs must come back in the order they were encoded, since the
        // comparisons below are sequence equality.
        var (point, cells, sparse) = Ok(TryDecodeUpsertPoint(Upsert));
        Assert.Equal((9ul, 7u), (point.PointId, point.CollectionId));
        Assert.Equal([1f, -2f], point.Dense);
        Assert.Equal(Cells, cells);
        Assert.Equal(new[] { ("a", 0.5f), ("b", 2f) }, sparse);

        Assert.Equal((9ul, (uint?)7u), Ok(TryDecodeDeletePoint(EncodeDeletePoint(9, 7))));
        // Given one collection id, every listed point is tagged with it; the next line passes
        // (collection, id) pairs and gets them back as (id, collection).
        Assert.Equal(new (ulong, uint?)[] { (1, 7), (2, 7) }, Ok(TryDecodeDeletePoints(EncodeDeletePoints([1ul, 2ul], 7u))));
        Assert.Equal(new (ulong, uint?)[] { (1, 3), (2, 4) }, Ok(TryDecodeDeletePoints(EncodeDeletePoints([(3u, 1ul), (4u, 2ul)]))));
        Assert.Equal((9ul, 1234L, (uint?)7u), Ok(TryDecodeSetPointExpiry(EncodeSetPointExpiry(9, 1234, 7))));
    }

    [Fact]
    public void Payload_schema_records_round_trip()
    {
        Assert.Equal(new VectorPayloadSchemaEntry(7, "year", VectorPayloadKind.Int64),
            Ok(TryDecodeDefinePayloadField(EncodeDefinePayloadField(7, "year", VectorPayloadKind.Int64))));
        Assert.Equal((7u, "year"), Ok(TryDecodeCreatePayloadIndex(EncodeCreatePayloadIndex(7, "year"))));
    }

    [Fact]
    public void Index_configuration_records_round_trip()
    {
        Assert.Equal((7u, 16, 200, 64, true, false, true), Ok(TryDecodeConfigureHnsw(EncodeConfigureHnsw(7, 16, 200, 64, true, false, true))));
        Assert.Equal((7u, true), Ok(TryDecodeSetAnnReady(EncodeSetAnnReady(7, true))));
        Assert.Equal((7u, 256, 8, 16, 255, true), Ok(TryDecodeConfigureIvf(EncodeConfigureIvf(7, 256, 8, 16, 255, true))));
        Assert.Equal((7u, 64, 1.2f, 4, 8, 256), Ok(TryDecodeConfigureDiskAnn(EncodeConfigureDiskAnn(7, 64, 1.2f, 4, 8, 256))));
        Assert.Equal((7u, (byte)2, (byte)1), Ok(TryDecodeSetCollectionTier(EncodeSetCollectionTier(7, 2, 1))));
        // 1L << 33 is past the 32-bit range, so the budget must survive as a full 64-bit value.
        Assert.Equal((7u, 1L << 33), Ok(TryDecodeSetCollectionMemoryBudget(EncodeSetCollectionMemoryBudget(7, 1L << 33))));
    }

    [Fact]
    public void Tenant_records_round_trip()
    {
        Assert.Equal((3u, "acme", 1L << 30, 99.5, 1L << 40, 60_000L, 12), Ok(TryDecodeRegisterTenant(EncodeRegisterTenant(3, "acme", 1L << 30, 99.5, 1L << 40, 60_000, 12))));
        Assert.Equal((3u, 1L << 30, 99.5, 1L << 40, 60_000L, 12), Ok(TryDecodeSetTenantBudgets(EncodeSetTenantBudgets(3, 1L << 30, 99.5, 1L << 40, 60_000, 12))));
        Assert.Equal((7u, 3u), Ok(TryDecodeBindCollectionTenant(EncodeBindCollectionTenant(7, 3))));
        Assert.Equal((byte)2, Ok(TryDecodeSetCostMode(EncodeSetCostMode(2))));
    }

    [Fact]
    public void Older_layouts_decode_with_their_missing_fields_empty()
    {
        // Dropping the final byte removes the modality, which then decodes as 0.
        Assert.Equal(0, Ok(TryDecodeRegisterCollection(EncodeRegisterCollection(new VectorCatalogEntry(7, "docs", 4, 2, 1))[..^1])).Modality);
        // Encoding without a collection id gives the older layout, whose collection decodes as
        // null rather than 0.
        Assert.Equal((9ul, (uint?)null), Ok(TryDecodeDeletePoint(EncodeDeletePoint(9))));
        Assert.Equal(new (ulong, uint?)[] { (1, null), (2, null) }, Ok(TryDecodeDeletePoints(EncodeDeletePoints([1ul, 2ul]))));
        Assert.Equal((9ul, 1234L, (uint?)null), Ok(TryDecodeSetPointExpiry(EncodeSetPointExpiry(9, 1234))));
        // The id and three integer settings fit in the first 16 bytes; the flags, encoded as true,
        // decode as false when absent.
        Assert.Equal((7u, 16, 200, 64, false, false, false), Ok(TryDecodeConfigureHnsw(EncodeConfigureHnsw(7, 16, 200, 64, true, true, true)[..16])));

        byte[] tenant = EncodeRegisterTenant(3, "acme", 1, 2, 3, 4, 5);
        // Cutting 12 bytes removes the last two fields, an 8-byte and a 4-byte value (4 and 5
        // here); cutting 4 removes only the last.
        Assert.Equal((3u, "acme", 1L, 2.0, 3L, 0L, 0), Ok(TryDecodeRegisterTenant(tenant[..^12])));
        Assert.Equal((3u, "acme", 1L, 2.0, 3L, 4L, 0), Ok(TryDecodeRegisterTenant(tenant[..^4])));
        byte[] budgets = EncodeSetTenantBudgets(3, 1, 2, 3, 4, 5);
        // 28 bytes is the id plus three 8-byte values (4 + 3 × 8); 36 adds the 8-byte fourth field
        // and leaves the last one 0.
        Assert.Equal((3u, 1L, 2.0, 3L, 0L, 0), Ok(TryDecodeSetTenantBudgets(budgets[..28])));
        Assert.Equal((3u, 1L, 2.0, 3L, 4L, 0), Ok(TryDecodeSetTenantBudgets(budgets[..36])));

        // A record ending right after the dense floats, at 24 bytes, has no cell or sparse block,
        // and both decode empty.
        var (point, cells, sparse) = Ok(TryDecodeUpsertPoint(Upsert[..VectorEnd]));
        Assert.Equal([1f, -2f], point.Dense);
        Assert.Empty(cells);
        Assert.Empty(sparse);
        // This overload takes no sparse pairs; removing its last four bytes leaves a record ending
        // after the cells, which must still decode.
        byte[] withoutSparse = EncodeUpsertPoint(new VectorPointRecord(9, 7, [1f, -2f]), Cells)[..^4];
        (_, cells, sparse) = Ok(TryDecodeUpsertPoint(withoutSparse));
        Assert.Equal(Cells, cells);
        Assert.Empty(sparse);
    }

    [Fact]
    public void Malformed_payloads_are_frame_errors()
    {
        // Every case below must fail with the WAL frame error, which Fails receives as this
        // factory.
        Func<string, Robotico.Result.Errors.IError> frame = VectorErrors.WalFrame;
        Fails(TryDecodeRegisterCollection(new byte[10]), frame);
        // This 12-byte prefix of a real record ends at no point where an older layout stops.
        Fails(TryDecodeRegisterCollection(EncodeRegisterCollection(new VectorCatalogEntry(7, "docs", 4, 2, 1))[..12]), frame);
        // 15 bytes stops inside the 16-byte head; one byte less than VectorEnd stops inside the
        // second float.
        Fails(TryDecodeUpsertPoint(Upsert[..15]), frame);
        Fails(TryDecodeUpsertPoint(Upsert[..(VectorEnd - 1)]), frame);
        Fails(TryDecodeDefinePayloadField(EncodeDefinePayloadField(7, "year", VectorPayloadKind.Int64)[..^1]), frame);
        // One extra trailing byte is rejected rather than ignored.
        Fails(TryDecodeCreatePayloadIndex([.. EncodeCreatePayloadIndex(7, "year"), 0]), frame);
        // This tenant payload is encoded without its last two values; cutting its final byte
        // leaves a partial field.
        Fails(TryDecodeRegisterTenant(EncodeRegisterTenant(3, "acme", 1, 2, 3)[..^1]), frame);
        Fails(TryDecodeDeletePoints(EncodeDeletePoints([1ul, 2ul])[..^1]), frame);

        // All-zero buffers, so each failure comes from the buffer's length alone.
        Fails(TryDecodeDeletePoint(new byte[9]), frame);
        Fails(TryDecodeDropCollection(new byte[3]), frame);
        // 18 bytes fails even though a 16-byte prefix decodes in the older-layout test.
        Fails(TryDecodeConfigureHnsw(new byte[18]), frame);
        Fails(TryDecodeSetAnnReady(new byte[4]), frame);
        Fails(TryDecodeConfigureIvf(new byte[20]), frame);
        Fails(TryDecodeConfigureDiskAnn(new byte[23]), frame);
        Fails(TryDecodeSetCollectionTier(new byte[5]), frame);
        Fails(TryDecodeSetCollectionMemoryBudget(new byte[11]), frame);
        Fails(TryDecodeSetPointExpiry(new byte[17]), frame);
        Fails(TryDecodeSetTenantBudgets(new byte[30]), frame);
        Fails(TryDecodeBindCollectionTenant(new byte[7]), frame);
        Fails(TryDecodeSetCostMode(new byte[2]), frame);

        // The cell block starts with its count; the first cell's kind byte follows the name "title".
        byte[] unknownKind = Upsert.ToArray();
        // Offset 24 + 4 + 2 + 5 = 35; 99 is not a defined payload kind.
        unknownKind[VectorEnd + 4 + 2 + 5] = 99;
        Fails(TryDecodeUpsertPoint(unknownKind), frame);
        byte[] countPastPayload = Upsert.ToArray();
        // Byte 27 is the last of the 4-byte count, and setting it to 0xFF makes the count far
        // exceed the cells present.
        countPastPayload[VectorEnd + 3] = 0xFF;
        Fails(TryDecodeUpsertPoint(countPastPayload), frame);
        // A single Int64 cell; cutting seven bytes ends the payload inside that cell's value.
        byte[] cutInValue = EncodeUpsertPoint(new VectorPointRecord(9, 7, [1f, -2f]), [new("n", VectorPayloadKind.Int64, 5L)])[..^7];
        Fails(TryDecodeUpsertPoint(cutInValue), frame);
        // One trailing byte after an otherwise complete upsert.
        Fails(TryDecodeUpsertPoint([.. Upsert, 0]), frame);
    }
}
