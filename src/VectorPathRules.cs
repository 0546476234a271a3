/*
 * Rejects a null, empty or whitespace-only database path with a path error and accepts any other
 * string; the extension and absoluteness are not checked.
 */
using Robotico.Result;

namespace BelvoNia.Storage;

/// <summary>Path policy for database files.</summary>
public static class VectorPathRules
{
    /// <summary>Valid database path: non-empty.</summary>
    public static Result TryValidateDatabasePath(string? databaseFilePath)
    {
        if (string.IsNullOrWhiteSpace(databaseFilePath))
            return Result.Error(VectorErrors.Path("Database file path must be non-empty. Hint: pass an absolute path ending in '.mvec'."));
        return Result.Success();
    }
}
