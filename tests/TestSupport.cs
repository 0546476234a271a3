/*
 * Shared helpers for the storage tests. Check turns Results into assertions, MemoryFileAccessPort
 * keeps files in a dictionary instead of on disk, and TempDir gives each test its own folder and
 * deletes it on dispose.
 */
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Storage.Tests;

/// <summary>Result assertions: success gives the value, failure must carry the expected kind.</summary>
internal static class Check
{
    public static T Ok<T>(Result<T> result)
    {
        // The error message becomes the assertion message, so a failing test shows why the call
        // failed.
        Assert.True(result.IsSuccess(out T value, out IError? error), error?.Message);
        return value;
    }

    public static void Ok(Result result) => Assert.False(result.IsError(out IError? error), error?.Message);

    public static void Fails<T>(Result<T> result, Func<string, IError> kind)
    {
        Assert.False(result.IsSuccess(out _, out IError? error));
        // kind("") builds a throwaway error only to read the factory's code; messages are never
        // compared.
        Assert.Equal(kind("").Code, error.Code);
    }

    public static void Fails(Result result, Func<string, IError> kind)
    {
        Assert.True(result.IsError(out IError? error));
        Assert.Equal(kind("").Code, error.Code);
    }
}

/// <summary>A port over a dictionary, which makes VectorWal.Replay take its buffered path.</summary>
internal sealed class MemoryFileAccessPort : IFileAccessPort
{
    private readonly Dictionary<string, byte[]> _files = [];

    public bool FileExists(string path) => _files.ContainsKey(path);

    /// <summary>
    /// Copies go out and come in, so a caller that mutates an array cannot change the stored file.
    /// A missing path throws FileNotFoundException, as File.ReadAllBytes does.
    /// </summary>
    public byte[] ReadAllBytes(string path) => _files.TryGetValue(path, out byte[]? bytes) ? bytes.ToArray() : throw new FileNotFoundException(path);

    public void WriteAllBytesAtomic(string path, byte[] bytes) => _files[path] = bytes.ToArray();

    /// <summary>
    /// Appending to a path that was never written throws, through ReadAllBytes.
    /// </summary>
    public void AppendAllBytes(string path, byte[] bytes) => _files[path] = [.. ReadAllBytes(path), .. bytes];

    public long GetFileLengthBytes(string path) => ReadAllBytes(path).LongLength;
}

internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new folder with a unique name under this prefix.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("belvonia-").FullName;

    public string File(string name) => Path.Combine(Root, name);

    /// <summary>
    /// The recursive delete also removes every file and subfolder the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, recursive: true);
}
