/*
 * Exercises VectorWal on both a disk-backed and an in-memory file port. Records appended through
 * one or more handles must replay in order, and each frame ends with a CRC-32 of its op and
 * payload. Damaged or foreign files stop replay or opening with a specific error. The Replay
 * helper logs each op and hex payload handed to the callback, so tests can see exactly which
 * records were applied before a failure.
 */
using System.Buffers.Binary;
using LorrovexWire.IO;
using Robotico.Result;
using static BelvoNia.Storage.Tests.Check;

namespace BelvoNia.Storage.Tests;

public class VectorWalTests
{
    // A disk file makes Replay stream it; the in-memory port makes it read the whole buffer.
    private static IFileAccessPort Port(bool onDisk) => onDisk ? new LocalFileAccessPort() : new MemoryFileAccessPort();

    /// <summary>
    /// answer lets a test make the callback fail, to check that replay stops and returns that
    /// error.
    /// </summary>
    private static Result Replay(IFileAccessPort files, string path, List<string> seen, Result? answer = null) =>
        VectorWal.Replay(files, path, (op, payload) =>
        {
            seen.Add($"{op}:{Convert.ToHexString(payload)}");
            return answer ?? Result.Success();
        });

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Reopened_log_replays_every_record_in_order(bool onDisk)
    {
        using var dir = new TempDir();
        IFileAccessPort files = Port(onDisk);
        string path = dir.File("store.mvec.wal");
        // Truncate first so the log starts empty on either port.
        Ok(VectorWal.Truncate(files, path));
        VectorWal wal = Ok(VectorWal.OpenAppend(files, path));
        Ok(wal.Append(VectorWalOp.RegisterCollection, [1, 2]));
        Ok(wal.AppendMany([(VectorWalOp.UpsertPoint, [3]), (VectorWalOp.DeletePoint, [])]));
        // A second handle on the same path appends after the frames already there, so its record
        // replays last.
        Ok(Ok(VectorWal.OpenAppend(files, path)).Append(VectorWalOp.DropCollection, [4, 5, 6]));
        // (64 << 20) + 1 = 67,108,865 bytes, one past 64 MiB; both appends below fail with a frame
        // error.
        byte[] oversized = new byte[(64 << 20) + 1];
        Fails(wal.Append(VectorWalOp.UpsertPoint, oversized), VectorErrors.WalFrame);
        // The valid first item of this batch is absent from the replay, so a batch holding any
        // oversized payload writes nothing.
        Fails(wal.AppendMany([(VectorWalOp.UpsertPoint, [7]), (VectorWalOp.UpsertPoint, oversized)]), VectorErrors.WalFrame);

        var seen = new List<string>();
        Ok(Replay(files, path, seen));
        // The empty DeletePoint payload replays as an empty hex string.
        Assert.Equal(["RegisterCollection:0102", "UpsertPoint:03", "DeletePoint:", "DropCollection:040506"], seen);
    }

    [Fact]
    public void Frame_crc_is_the_standard_crc32_of_op_and_payload()
    {
        var files = new MemoryFileAccessPort();
        // Op '1' followed by "23456789" is the byte string "123456789", whose CRC-32 is the
        // standard check value 0xCBF43926, stored little-endian in the frame's last four bytes.
        Ok(Ok(VectorWal.OpenAppend(files, "wal")).Append((VectorWalOp)'1', "23456789"u8));
        Assert.Equal(0xCBF43926u, BinaryPrimitives.ReadUInt32LittleEndian(files.ReadAllBytes("wal").AsSpan()[^4..]));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Damaged_logs_stop_replay_with_their_error(bool onDisk)
    {
        using var dir = new TempDir();
        IFileAccessPort files = Port(onDisk);
        string path = dir.File("store.mvec.wal");
        VectorWal wal = Ok(VectorWal.OpenAppend(files, path));
        Ok(wal.AppendMany([(VectorWalOp.SetCostMode, [1]), (VectorWalOp.SetCostMode, [2])]));
        byte[] good = files.ReadAllBytes(path);
        // A 4-byte file header, then an 11-byte first frame for a one-byte payload, so the second
        // frame starts at offset 15.
        const int secondFrame = 4 + 11;

        // Each case damages a fresh copy of the undamaged log, so cases don't affect one another.
        Result ReplayOf(Action<byte[]> damage, List<string> seen)
        {
            byte[] bytes = good.ToArray();
            damage(bytes);
            files.WriteAllBytesAtomic(path, bytes);
            return Replay(files, path, seen);
        }

        var applied = new List<string>();
        // Replay applies frames as it reads them, so the first record reaches the callback before
        // the second frame's CRC mismatch stops it.
        Fails(ReplayOf(b => b[secondFrame + 6] ^= 0xFF, applied), VectorErrors.WalCrc);
        Assert.Equal(["SetCostMode:01"], applied);
        // A changed first byte of a frame is a magic error, not a CRC error.
        Fails(ReplayOf(b => b[secondFrame] = (byte)'X', []), VectorErrors.WalMagic);
        // Changing the fourth header byte is a frame error for both Replay and OpenAppend.
        Fails(ReplayOf(b => b[3] = 2, []), VectorErrors.WalFrame);
        Fails(VectorWal.OpenAppend(files, path), VectorErrors.WalFrame);

        // A log cut inside its last frame is a frame error rather than a silently shorter log.
        files.WriteAllBytesAtomic(path, good[..^1]);
        Fails(Replay(files, path, []), VectorErrors.WalFrame);

        // OpenAppend refuses a file without the log's magic and leaves its bytes untouched.
        files.WriteAllBytesAtomic(path, "not a log"u8.ToArray());
        Fails(VectorWal.OpenAppend(files, path), VectorErrors.WalMagic);
        Assert.Equal("not a log"u8.ToArray(), files.ReadAllBytes(path));

        files.WriteAllBytesAtomic(path, good);
        var refused = new List<string>();
        // The callback's error is returned as the replay result, and replay stops after the first
        // record.
        Fails(Replay(files, path, refused, Result.Error(VectorErrors.Io("apply refused"))), VectorErrors.Io);
        Assert.Single(refused);
    }
}
