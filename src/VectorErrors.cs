using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// Errors of the storage layer. Each factory has its own <see cref="IError.Code"/>, so callers can
/// tell the kinds apart without reading messages.
/// </summary>
public static class VectorErrors
{
    public static IError Path(string message) => new VectorError("vector.path", message);

    public static IError NotFound(string message) => new VectorError("vector.not_found", message);

    public static IError Io(string message) => new VectorError("vector.io", message);

    public static IError WalIo(string message) => new VectorError("vector.wal_io", message);

    public static IError WalFrame(string message) => new VectorError("vector.wal_frame", message);

    public static IError WalMagic(string message) => new VectorError("vector.wal_magic", message);

    public static IError WalCrc(string message) => new VectorError("vector.wal_crc", message);

    /// <summary>A primary (MVPI) image that is truncated, foreign or of another version.</summary>
    public static IError PrimaryImage(string message) => new VectorError("vector.primary_image", message);

    public static IError Restore(string message) => new VectorError("vector.restore", message);

    public static IError Backup(string message) => new VectorError("vector.backup", message);

    public static IError FileExists(string message) => new VectorError("vector.file_exists", message);

    private sealed record VectorError(string Code, string Message) : IError;
}
