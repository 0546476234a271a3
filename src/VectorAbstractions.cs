namespace BelvoNia.Abstractions;

/// <summary>A collection as the log and the primary image register it.</summary>
public sealed record VectorCatalogEntry(uint CollectionId, string Name, uint Dimensions, byte Metric, byte Modality);

/// <summary>A point's dense vector within its collection.</summary>
public sealed record VectorPointRecord(ulong PointId, uint CollectionId, float[] Dense);

/// <summary>A payload field declared for a collection, with the kind its values must have.</summary>
public sealed record VectorPayloadSchemaEntry(uint CollectionId, string FieldName, VectorPayloadKind Kind);

/// <summary>
/// The type of a payload value. Values are persisted as one byte, so existing numbers must never
/// be reassigned or reused.
/// </summary>
public enum VectorPayloadKind : byte
{
    Text = 1,
    Int64 = 2,
    Float64 = 3,
    Bool = 4,
}

/// <summary>
/// One payload value of a point: <see cref="Value"/> is a <see cref="string"/>, <see cref="long"/>,
/// <see cref="double"/> or <see cref="bool"/>, as <see cref="Kind"/> says.
/// </summary>
public sealed record VectorPayloadCell(string FieldName, VectorPayloadKind Kind, object Value);
