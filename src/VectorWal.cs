using System.Buffers.Binary;
using BelvoNia.Format;
using MishimaWire.Hashing;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Storage;

/// <summary>
/// Append-only Vector WAL (4-byte header: <c>MVW</c> + version; framed ops; CRC32 per frame).
/// </summary>
/// <remarks>
/// Writes go through <see cref="IFileAccessPort"/>. The caller owns <see cref="IFileAccessPort"/> lifetimes and must not mutate the WAL file outside this type. <see cref="Append"/> and <see cref="AppendMany"/> are serialized by an internal lock.
/// </remarks>
public sealed partial class VectorWal
{
    private const byte WalMagic0 = (byte)'M';
    private const byte WalMagic1 = (byte)'V';
    private const byte WalMagic2 = (byte)'W';
    private const byte WalFormatVersion = 1;
    private const byte WalFrameMagic = (byte)'V';
    private const int WalCrcSize = 4;
    private const uint MaxReasonablePayload = 64u * 1024u * 1024u;

    private readonly IFileAccessPort _files;
    private readonly string _path;
    private readonly System.Threading.Lock _gate = new();

    private VectorWal(IFileAccessPort files, string path)
    {
        _files = files;
        _path = path;
    }

    /// <param name="path">Absolute or otherwise usable file path.</param>
    /// <returns>Whether the header was written.</returns>
    /// <remarks>
    /// Creates or overwrites the file through <see cref="IFileAccessPort.WriteAllBytesAtomic"/> with a header only.
    /// </remarks>
    public static Result Truncate(IFileAccessPort files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            files.WriteAllBytesAtomic(path, CreateHeader());
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.WalIo(ex.Message));
        }
    }

    /// <param name="path">Absolute or otherwise usable file path.</param>
    /// <returns>A <see cref="VectorWal"/> for append operations.</returns>
    /// <remarks>
    /// Does not keep a file handle open. Each <see cref="Append"/> performs a separate store operation. Appends are <b>not</b> fsynced by this API.
    /// </remarks>
    public static Result<VectorWal> OpenAppend(IFileAccessPort files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            // A file that is missing or zero-length gets a fresh header; a non-empty file must
            // already carry a valid header, or opening fails rather than appending after foreign
            // bytes.
            if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0L)
            {
                files.WriteAllBytesAtomic(path, CreateHeader());
            }
            else
            {
                Result headerCheck = ValidateExistingHeader(files, path);
                if (headerCheck.IsError(out var headerErr)) return Result.Error<VectorWal>(headerErr);
            }

            return Result.Success(new VectorWal(files, path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<VectorWal>(VectorErrors.WalIo(ex.Message));
        }
    }

    /// <param name="payload">Frame body.</param>
    /// <returns>Whether the append completed.</returns>
    /// <remarks>
    /// Performs <see cref="IFileAccessPort.AppendAllBytes"/> only; no file sync.
    /// </remarks>
    public Result Append(VectorWalOp op, ReadOnlySpan<byte> payload)
    {
        // Replay refuses a frame over MaxReasonablePayload, so such a frame is never written.
        if ((uint)payload.Length > MaxReasonablePayload) return Result.Error(PayloadTooLarge());
        lock (_gate)
        {
            try
            {
                _files.AppendAllBytes(_path, EncodeFrame(op, payload));
                return Result.Success();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result.Error(VectorErrors.WalIo(ex.Message));
            }
        }
    }

    /// <param name="frames">Log ops with payloads in on-disk order.</param>
    /// <returns>Whether the append completed.</returns>
    /// <remarks>
    /// A single frame goes through <see cref="Append"/>; more frames are encoded into a single buffer and written with one <see cref="IFileAccessPort.AppendAllBytes"/> call, holding the gate for the whole batch. Empty collections are a no-op; <see cref="ArgumentNullException"/> if <paramref name="frames"/> is null.
    /// </remarks>
    public Result AppendMany(IReadOnlyList<(VectorWalOp Op, byte[] Payload)> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        if (frames.Count == 0) return Result.Success();
        // A single frame reuses Append, which takes the gate itself, so the lock is taken here
        // only for batches.
        if (frames.Count == 1) return Append(frames[0].Op, frames[0].Payload);

        lock (_gate)
        {
            try
            {
                int total = 0;
                for (int i = 0; i < frames.Count; i++)
                {
                    // One oversized frame refuses the whole batch before anything is written.
                    if ((uint)frames[i].Payload.Length > MaxReasonablePayload) return Result.Error(PayloadTooLarge());
                    total += VectorWalConstants.FrameHeadByteLength + frames[i].Payload.Length + WalCrcSize;
                }

                // Leaving the buffer uninitialized is fine because WriteFrame fills every byte,
                // and the per-frame sizes sum exactly to total.
                byte[] combined = GC.AllocateUninitializedArray<byte>(total);
                int pos = 0;
                for (int i = 0; i < frames.Count; i++)
                    pos += WriteFrame(combined.AsSpan(pos), frames[i].Op, frames[i].Payload);

                // One append call for the whole batch keeps the frames contiguous on disk, with no
                // frame from another Append between them, while the gate is held.
                _files.AppendAllBytes(_path, combined);
                return Result.Success();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result.Error(VectorErrors.WalIo(ex.Message));
            }
        }
    }

    /// <param name="path">WAL file path.</param>
    /// <param name="apply">Invoked once per de-framed record in order.</param>
    /// <returns>The first <see cref="Result"/> error from validation or from <paramref name="apply"/>, or success at end-of-file.</returns>
    /// <remarks>
    /// Streams the file directly when <see cref="System.IO.File.Exists"/> finds it on disk, otherwise reads the full buffer through <see cref="IFileAccessPort"/>. Stops at the first bad header/frame, magic, oversize, truncation, CRC mismatch, or failing <paramref name="apply"/>.
    /// </remarks>
    public static Result Replay(IFileAccessPort files, string path, Func<VectorWalOp, byte[], Result> apply)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(apply);

        // A missing or empty log replays as success with no records, which matches a log that has
        // not yet been opened for appending.
        if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0L) return Result.Success();

        try
        {
            // A real OS file is streamed so large logs are not loaded whole; any other store
            // behind the port is read into memory.
            if (File.Exists(path)) return ReplayFromOsFile(path, apply);
            return ReplayFromBuffer(files.ReadAllBytes(path), apply);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(VectorErrors.WalIo(ex.Message));
        }
    }

    private static Result ReplayFromOsFile(string path, Func<VectorWalOp, byte[], Result> apply)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
        // The 4-byte header holds three magic bytes followed by one version byte, the same layout
        // CreateHeader writes.
        Span<byte> hdr = stackalloc byte[VectorWalConstants.HeaderByteLength];
        if (stream.Read(hdr) != VectorWalConstants.HeaderByteLength)
            return Result.Error(VectorErrors.WalFrame("WAL truncated at header."));
        Result headerResult = ValidateHeader(hdr);
        if (headerResult.IsError(out var headerErr)) return Result.Error(headerErr);

        byte[] head6 = new byte[VectorWalConstants.FrameHeadByteLength];
        byte[] crcBuf = new byte[WalCrcSize];

        // The loop ends only at exact end of stream; any partial trailing frame surfaces as a
        // truncation error rather than being ignored, so a torn final append stops replay with an
        // error.
        while (stream.Position < stream.Length)
        {
            Result r = TryConsumeStreamFrame(stream, head6, crcBuf, apply);
            if (r.IsError(out var e)) return Result.Error(e);
        }

        return Result.Success();
    }

    private static Result TryConsumeStreamFrame(Stream stream, byte[] head, byte[] crc, Func<VectorWalOp, byte[], Result> apply)
    {
        if (!TryReadExact(stream, head)) return Result.Error(VectorErrors.WalFrame("WAL truncated at frame header."));

        if (head[0] != WalFrameMagic)
            return Result.Error(VectorErrors.WalMagic("WAL frame magic mismatch."));

        var op = (VectorWalOp)head[1];
        uint len = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(2, 4));
        // Rejects a length above 64 MiB before allocating, so a corrupt length field cannot
        // trigger a huge allocation; this is the only bound on a frame's size when reading.
        if (len > MaxReasonablePayload)
            return Result.Error(VectorErrors.WalFrame("WAL payload length unreasonable."));

        // A zero-length payload uses the shared empty array, so apply may receive the same empty
        // instance on every call.
        var payload = len == 0 ? Array.Empty<byte>() : GC.AllocateUninitializedArray<byte>((int)len);
        if (len > 0 && !TryReadExact(stream, payload))
            return Result.Error(VectorErrors.WalFrame("WAL truncated at payload/CRC."));

        if (!TryReadExact(stream, crc))
            return Result.Error(VectorErrors.WalFrame("WAL truncated at payload/CRC."));

        uint expected = ComputeCrc(op, payload);
        uint actual = BinaryPrimitives.ReadUInt32LittleEndian(crc);
        if (expected != actual)
            return Result.Error(VectorErrors.WalCrc("WAL CRC mismatch — refuse silent corruption."));

        // apply runs only after the CRC check passes, so a corrupt record is never applied.
        return apply(op, payload);
    }

    private static Result ReplayFromBuffer(byte[] bytes, Func<VectorWalOp, byte[], Result> apply)
    {
        Result headerResult = ValidateHeader(bytes);
        if (headerResult.IsError(out var headerErr)) return Result.Error(headerErr);

        int offset = VectorWalConstants.HeaderByteLength;
        while (offset < bytes.Length)
        {
            Result<int> frameRes = TryConsumeFrame(bytes, offset, apply);
            if (!frameRes.IsSuccess(out var nextOffset, out var stepErr))
                return Result.Error(stepErr);
            offset = nextOffset;
        }

        return Result.Success();
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full; a
    /// zero return means end of stream and counts as truncation.
    /// </summary>
    private static bool TryReadExact(Stream stream, byte[] dest)
    {
        int filled = 0;
        while (filled < dest.Length)
        {
            int n = stream.Read(dest, filled, dest.Length - filled);
            if (n == 0) return false;
            filled += n;
        }

        return true;
    }

    private static Result<int> TryConsumeFrame(byte[] bytes, int offset, Func<VectorWalOp, byte[], Result> apply)
    {
        if (offset + VectorWalConstants.FrameHeadByteLength > bytes.Length)
            return Result.Error<int>(VectorErrors.WalFrame("WAL truncated at frame header."));

        if (bytes[offset] != WalFrameMagic)
            return Result.Error<int>(VectorErrors.WalMagic("WAL frame magic mismatch."));

        var op = (VectorWalOp)bytes[offset + 1];
        uint len = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 2, 4));
        if (len > MaxReasonablePayload)
            return Result.Error<int>(VectorErrors.WalFrame("WAL payload length unreasonable."));

        int payloadStart = offset + VectorWalConstants.FrameHeadByteLength;
        int payloadEnd = payloadStart + (int)len;
        // len is capped at 64 MiB, so payloadStart plus len stays well inside int range for any
        // byte array; the check therefore catches a short tail instead of wrapping.
        if (payloadEnd + WalCrcSize > bytes.Length)
            return Result.Error<int>(VectorErrors.WalFrame("WAL truncated at payload/CRC."));

        ReadOnlySpan<byte> payload = bytes.AsSpan(payloadStart, (int)len);

        uint expected = ComputeCrc(op, payload);
        uint actual = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(payloadEnd, WalCrcSize));
        if (expected != actual)
            return Result.Error<int>(VectorErrors.WalCrc("WAL CRC mismatch — refuse silent corruption."));

        // The payload is copied out so apply owns its array and cannot alias the whole-file
        // buffer.
        Result applyResult = apply(op, payload.ToArray());
        if (applyResult.IsError(out var applyErr)) return Result.Error<int>(applyErr);

        // The next frame starts right after this frame's CRC.
        return Result.Success(payloadEnd + WalCrcSize);
    }

    private static byte[] CreateHeader() =>
    [
        WalMagic0,
        WalMagic1,
        WalMagic2,
        WalFormatVersion,
    ];

    private static Result ValidateHeader(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < VectorWalConstants.HeaderByteLength)
            return Result.Error(VectorErrors.WalFrame("WAL truncated at header."));
        if (bytes[0] != WalMagic0 || bytes[1] != WalMagic1 || bytes[2] != WalMagic2)
            return Result.Error(VectorErrors.WalMagic("WAL magic mismatch."));
        // Only version 1 is accepted; any other version byte stops replay and opening.
        if (bytes[3] != WalFormatVersion)
            return Result.Error(VectorErrors.WalFrame($"Unsupported WAL version {bytes[3]}; expected {WalFormatVersion}."));

        return Result.Success();
    }

    /// <summary>
    /// Judges an existing log's header the way Replay does, so a log that Replay would refuse is
    /// never appended to.
    /// </summary>
    private static Result ValidateExistingHeader(IFileAccessPort files, string path) => ValidateHeader(files.ReadAllBytes(path));

    private static IError PayloadTooLarge() =>
        VectorErrors.WalFrame($"WAL payload exceeds {MaxReasonablePayload} bytes. Hint: Replay refuses larger frames.");

    private static byte[] EncodeFrame(VectorWalOp op, ReadOnlySpan<byte> payload)
    {
        byte[] frame = new byte[VectorWalConstants.FrameHeadByteLength + payload.Length + WalCrcSize];
        WriteFrame(frame, op, payload);
        return frame;
    }

    private static int WriteFrame(Span<byte> dest, VectorWalOp op, ReadOnlySpan<byte> payload)
    {
        int total = VectorWalConstants.FrameHeadByteLength + payload.Length + WalCrcSize;
        dest[0] = WalFrameMagic;
        dest[1] = (byte)op;
        // The length is written as an unsigned little-endian 32-bit value; Append and AppendMany
        // bound it by MaxReasonablePayload before writing, as the reader does.
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(2, 4), (uint)payload.Length);
        payload.CopyTo(dest.Slice(VectorWalConstants.FrameHeadByteLength));
        uint crc = ComputeCrc(op, payload);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(VectorWalConstants.FrameHeadByteLength + payload.Length, WalCrcSize), crc);
        return total;
    }

    /// <summary>
    /// The CRC covers the op byte and the payload but not the frame magic or length; a bad length
    /// shows up instead as a misaligned next frame or a truncation error.
    /// </summary>
    private static uint ComputeCrc(VectorWalOp op, ReadOnlySpan<byte> payload)
    {
        Span<byte> opSpan = stackalloc byte[1];
        opSpan[0] = (byte)op;
        // Seeding with all ones and inverting at the end gives the standard IEEE CRC-32 over op
        // followed by payload, matching what WriteFrame stores.
        uint acc = MishimaIeeeCrc32.Accumulate(uint.MaxValue, opSpan);
        acc = MishimaIeeeCrc32.Accumulate(acc, payload);
        return acc ^ uint.MaxValue;
    }
}
