/*
 * Checks a database backup folder path and returns an error message, or null when it is
 * acceptable.
 */
namespace RemoteVault.Core.Services;

public static class DatabaseBackupFolderRules
{
    public static string? GetProblem(string path)
    {
        var value = (path ?? string.Empty).Trim();
        // Null, empty and whitespace input all count as acceptable. Only a non-empty relative path
        // such as "backups" is rejected.
        if (value.Length == 0 || Path.IsPathFullyQualified(value))
        {
            return null;
        }

        return "The database backup folder must be a full path, such as C:\\RemoteVaultBackups.";
    }
}
