// The library's one example: a caller that logs a collection and two points, writes them as a
// primary image, backs primary and log up, restores the bundle and loads the restored image.
using System.Buffers.Binary;
using BelvoNia.Abstractions;
using BelvoNia.Storage;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

// Exit codes: 2 for a wrong argument count, 1 for any failed step below, and 0 at the end. The
// folder is created if it does not exist.
if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project example -- <empty folder>"); return 2; }
string root = Path.GetFullPath(args[0]);
Directory.CreateDirectory(root);
var files = new LocalFileAccessPort();
// The log sits beside the image, with ".wal" appended to its name. The manifest below names both
// files relative to the bundle.
string primary = Path.Combine(root, "store.mvec"), wal = primary + ".wal";

// Collection 1 has 3 dimensions, so each point below carries three floats.
var collection = new VectorCatalogEntry(1, "docs", 3, 0, 0);
VectorPointRecord[] points = [new(10, 1, [0.1f, 0.2f, 0.3f]), new(11, 1, [0.4f, 0.5f, 0.6f])];
// Each value's runtime type matches its kind: a string for Text and a long (note the L suffix) for
// Int64, which the cell writer unboxes exactly.
VectorPayloadCell[] cells = [new("title", VectorPayloadKind.Text, "hello"), new("year", VectorPayloadKind.Int64, 2026L)];

// Check either hands back the opened log or prints the error.
if (!Check(VectorWal.OpenAppend(files, wal), out VectorWal log)) return 1;
// One AppendMany call writes the registration, then one upsert per point, each carrying both
// cells.
if (Failed(log.AppendMany([
        (VectorWalOp.RegisterCollection, VectorWalCodec.EncodeRegisterCollection(collection)),
        .. points.Select(p => (VectorWalOp.UpsertPoint, VectorWalCodec.EncodeUpsertPoint(p, cells)))]))) return 1;
// Replay reads the records back and passes each operation and payload to the callback, which
// returns Success.
if (Failed(VectorWal.Replay(files, wal, (op, payload) =>
    {
        Console.WriteLine($"wal {op}: {Describe(op, payload)}");
        return Result.Success();
    }))) return 1;

// A V1 image: "MVPI", uint16 version, then the collections and the points, each entry length-prefixed.
using (var image = new MemoryStream())
{
    // One 4-byte buffer is reused for every count and length.
    var word = new byte[4];
    // Writes a uint32 entry count, then each entry as a uint32 length and its bytes,
    // little-endian.
    void Entries(byte[][] entries)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(word, (uint)entries.Length); image.Write(word);
        foreach (byte[] e in entries) { BinaryPrimitives.WriteUInt32LittleEndian(word, (uint)e.Length); image.Write(word); image.Write(e); }
    }
    // The bytes 1, 0 are version 1 as a little-endian uint16.
    image.Write("MVPI"u8); image.Write([1, 0]);
    Entries([VectorWalCodec.EncodeRegisterCollection(collection)]);
    // These upserts carry no cells, since the loaded snapshot keeps only vectors.
    Entries([.. points.Select(p => VectorWalCodec.EncodeUpsertPoint(p))]);
    files.WriteAllBytesAtomic(primary, image.ToArray());
}

string backup = Path.Combine(root, "backup");
// Positional fields: manifest version 1, the time in Unix milliseconds, 1 collection, 2 points,
// and the primary and log names relative to the bundle.
var manifest = new VectorBackupManifest(1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 1, (ulong)points.Length, "store.mvec", "store.mvec.wal");
// Writing into an existing bundle folder fails with FileExists, so a second run on the same folder
// stops here.
if (Failed(VectorBackupBundle.TryWriteBundle(files, backup, primary, wal, manifest))) return 1;
if (!Check(VectorBackupBundle.TryReadBundle(files, backup), out var bundle)) return 1;
Console.WriteLine($"bundle {backup}: {bundle.Manifest.CollectionCount} collection(s), {bundle.Manifest.PointCount} point(s), {bundle.PrimaryPath}, {bundle.WalPath}");

string restored = Path.Combine(root, "restored", "store.mvec");
// The primary and the log are copied to new paths; targets that already exist are refused.
if (Failed(VectorBackupBundle.TryMaterializeRestore(files, bundle.PrimaryPath, bundle.WalPath, restored, restored + ".wal"))) return 1;
if (!Check(VectorPrimaryLoader.TryLoad(files, restored), out var snapshot)) return 1;
foreach (VectorCatalogEntry c in snapshot.Collections) Console.WriteLine($"restored collection {c.CollectionId} '{c.Name}', {c.Dimensions} dimensions");
foreach (VectorPointRecord p in snapshot.Points) Console.WriteLine($"restored point {p.PointId} in {p.CollectionId}: [{string.Join(", ", p.Dense)}]");
return 0;

// Records that fail to decode, and any other operation, fall to the last arm and show only their
// byte count.
static string Describe(VectorWalOp op, byte[] payload) => op switch
{
    VectorWalOp.RegisterCollection when VectorWalCodec.TryDecodeRegisterCollection(payload).IsSuccess(out var c, out _) => $"collection {c.CollectionId} '{c.Name}'",
    VectorWalOp.UpsertPoint when VectorWalCodec.TryDecodeUpsertPoint(payload).IsSuccess(out var u, out _) =>
        $"point {u.Point.PointId} [{string.Join(", ", u.Point.Dense)}] {string.Join(", ", u.Cells.Select(cell => $"{cell.FieldName}={cell.Value}"))}",
    _ => $"{payload.Length} byte(s)",
};

// On failure, the code and message are printed to standard error and value is left default.
static bool Check<T>(Result<T> result, out T value)
{
    if (result.IsSuccess(out value, out IError? error)) return true;
    Console.Error.WriteLine($"{error.Code}: {error.Message}");
    return false;
}

// Returns true on failure, the reverse of Check, so that a caller can write if (Failed(...))
// return 1.
static bool Failed(Result result)
{
    if (!result.IsError(out IError? error)) return false;
    Console.Error.WriteLine($"{error.Code}: {error.Message}");
    return true;
}
