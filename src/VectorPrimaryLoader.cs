/*
 * Loads the primary image in three steps. The path is checked by VectorPathRules, the existence
 * check and byte read go through the IFileAccessPort, and decoding is left to
 * VectorPrimaryImage.TryDecode, whose result is returned unchanged.
 */
using LorrovexWire.IO;
using Robotico.Result;
using BelvoNia.Format;

namespace BelvoNia.Storage;

/// <summary>I/O for daemon open: read MVPI image bytes and decode.</summary>
public static class VectorPrimaryLoader
{
    /// <summary>Read primary at <paramref name="databaseFilePath"/> and decode it.</summary>
    public static Result<VectorPrimaryImage.Snapshot> TryLoad(IFileAccessPort files, string databaseFilePath)
    {
        ArgumentNullException.ThrowIfNull(files);

        var pathOk = VectorPathRules.TryValidateDatabasePath(databaseFilePath);
        if (pathOk.IsError(out var perr)) return Result.Error<VectorPrimaryImage.Snapshot>(perr);

        if (!files.FileExists(databaseFilePath))
            return Result.Error<VectorPrimaryImage.Snapshot>(VectorErrors.NotFound($"Primary not found: {databaseFilePath}. Hint: write a V1 image (tests/CLI) or check the path."));

        // Only I/O and access failures become Io errors; any other exception, including one thrown
        // while decoding, propagates to the caller.
        try
        {
            var bytes = files.ReadAllBytes(databaseFilePath);
            return VectorPrimaryImage.TryDecode(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<VectorPrimaryImage.Snapshot>(VectorErrors.Io(ex.Message));
        }
    }
}
