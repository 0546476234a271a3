/*
 * Turns a point's typed payload cells into bytes and back. WriteCells writes to a stream and
 * throws on input it cannot encode. TryReadCells reads from a span and reports truncated or
 * unknown input as WalFrame errors instead of throwing. Both sides share the uint16-prefixed UTF-8
 * helpers. The offset is passed by ref so that a caller can keep reading whatever follows the
 * block in the same payload.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using BelvoNia.Abstractions;
using Robotico.Result;

namespace BelvoNia.Format;

/// <summary>
/// The typed payload cell block of an upsert record: uint32 count, then per cell a uint16 UTF-8
/// name length and the name, the kind byte, and the value (text: uint16 length + UTF-8; integer
/// and float: 8 bytes; boolean: 1 byte), all little-endian.
/// </summary>
public static class VectorPayloadCellCodec
{
    // The smallest cell is an empty name, the kind byte and a one-byte boolean.
    private const int MinCellByteLength = 2 + 1 + 1;

    public static void WriteCells(Stream stream, IReadOnlyList<VectorPayloadCell> cells)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(cells);

        // Eight bytes fit the widest fixed value (Int64 or Float64); the count and the string
        // lengths use only the front of it.
        Span<byte> scratch = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], checked((uint)cells.Count));
        stream.Write(scratch[..4]);
        foreach (VectorPayloadCell cell in cells)
        {
            WriteUtf8(stream, scratch, cell.FieldName);
            stream.WriteByte((byte)cell.Kind);
            switch (cell.Kind)
            {
                case VectorPayloadKind.Text:
                    // These casts unbox, so Value must hold exactly the type its kind names: an
                    // int stored under Int64 throws InvalidCastException instead of being widened.
                    WriteUtf8(stream, scratch, (string)cell.Value);
                    break;
                case VectorPayloadKind.Int64:
                    BinaryPrimitives.WriteInt64LittleEndian(scratch, (long)cell.Value);
                    stream.Write(scratch);
                    break;
                case VectorPayloadKind.Float64:
                    BinaryPrimitives.WriteDoubleLittleEndian(scratch, (double)cell.Value);
                    stream.Write(scratch);
                    break;
                case VectorPayloadKind.Bool:
                    // Only 0 or 1 is written; the reader takes any nonzero byte as true.
                    stream.WriteByte((bool)cell.Value ? (byte)1 : (byte)0);
                    break;
                default:
                    throw new ArgumentException($"Payload cell '{cell.FieldName}' has unknown kind {(byte)cell.Kind}.", nameof(cells));
            }
        }
    }

    /// <summary>Reads the block at <paramref name="offset"/> and leaves it just past the block.</summary>
    public static Result<ImmutableArray<VectorPayloadCell>> TryReadCells(ReadOnlySpan<byte> payload, ref int offset)
    {
        // At least four bytes must remain for the uint32 count.
        if (offset + 4 > payload.Length)
            return Result.Error<ImmutableArray<VectorPayloadCell>>(VectorErrors.WalFrame("Payload cell count truncated."));

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset, 4));
        offset += 4;
        // The count comes from the file, so it is bounded by the bytes left before it sizes
        // anything.
        if (count > (uint)((payload.Length - offset) / MinCellByteLength))
            return Result.Error<ImmutableArray<VectorPayloadCell>>(VectorErrors.WalFrame("Payload cell count exceeds payload."));

        // The cast to int cannot overflow, because the check above bounds the count by the payload
        // length.
        ImmutableArray<VectorPayloadCell>.Builder builder = ImmutableArray.CreateBuilder<VectorPayloadCell>((int)count);
        for (uint i = 0; i < count; i++)
        {
            // After the name, one more byte must remain for the kind.
            if (!TryReadUtf8(payload, ref offset, out string? name) || offset + 1 > payload.Length)
                return Result.Error<ImmutableArray<VectorPayloadCell>>(VectorErrors.WalFrame($"Payload cell {i} truncated."));

            // The offset moves past the kind byte before the kind is validated; on failure the
            // whole read is abandoned anyway.
            var kind = (VectorPayloadKind)payload[offset++];
            // Bytes 0 and 5 to 255 are not VectorPayloadKind members and are refused here.
            if (!Enum.IsDefined(kind))
                return Result.Error<ImmutableArray<VectorPayloadCell>>(VectorErrors.WalFrame($"Payload cell {i} has unknown kind {(byte)kind}."));
            if (!TryReadValue(payload, ref offset, kind, out object? value))
                return Result.Error<ImmutableArray<VectorPayloadCell>>(VectorErrors.WalFrame($"Payload cell {i} value truncated."));

            builder.Add(new VectorPayloadCell(name, kind, value));
        }

        return Result.Success(builder.ToImmutable());
    }

    private static bool TryReadValue(ReadOnlySpan<byte> payload, ref int offset, VectorPayloadKind kind, [NotNullWhen(true)] out object? value)
    {
        value = null;
        if (kind == VectorPayloadKind.Text)
        {
            if (!TryReadUtf8(payload, ref offset, out string? text)) return false;
            value = text;
            return true;
        }

        // Text returned above and the kind was already validated, so only Bool (1 byte), Int64 and
        // Float64 (8 bytes) reach this point.
        int size = kind == VectorPayloadKind.Bool ? 1 : 8;
        if (offset + size > payload.Length) return false;
        ReadOnlySpan<byte> bits = payload.Slice(offset, size);
        value = kind switch
        {
            VectorPayloadKind.Int64 => BinaryPrimitives.ReadInt64LittleEndian(bits),
            VectorPayloadKind.Float64 => BinaryPrimitives.ReadDoubleLittleEndian(bits),
            _ => bits[0] != 0,
        };
        offset += size;
        return true;
    }

    private static void WriteUtf8(Stream stream, Span<byte> scratch, string value)
    {
        byte[] data = Encoding.UTF8.GetBytes(value);
        // A value longer than 65535 UTF-8 bytes makes the checked cast throw OverflowException
        // rather than write a wrapped length.
        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], checked((ushort)data.Length));
        stream.Write(scratch[..2]);
        stream.Write(data);
    }

    private static bool TryReadUtf8(ReadOnlySpan<byte> payload, ref int offset, [NotNullWhen(true)] out string? value)
    {
        value = null;
        if (offset + 2 > payload.Length) return false;
        ushort length = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset, 2));
        // For example, at offset 10 with a length of 5, the payload must be at least 17 bytes
        // long: 2 for the prefix and 5 for the text.
        if (offset + 2 + length > payload.Length) return false;
        value = Encoding.UTF8.GetString(payload.Slice(offset + 2, length));
        offset += 2 + length;
        return true;
    }
}
