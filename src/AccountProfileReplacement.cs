/*
 * Replaces a local account folder in two phases. Stage writes the new account into a uniquely
 * named sibling folder, stamps it with a random generation id and renames it to the fixed
 * "-new-account" sibling. Apply later checks that sibling's generation and account file, moves the
 * current folder to a backup and renames the new folder into its place. Both phases reject a
 * folder that is a reparse point and require the parent folder to exist.
 */
using System;
using System.IO;

static class AccountProfileReplacement
{
    private const string GenerationFile = "account-profile-generation";

    /// <summary>
    /// Trailing separators are trimmed so that suffixes attach to the folder name, e.g.
    /// "C:\data\acct\" becomes "C:\data\acct" and then "C:\data\acct-new-account", not a path
    /// inside the folder.
    /// </summary>
    private static string ProfilePath(string profile)
    {
        string root = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (Path.GetDirectoryName(root) == null || !Directory.Exists(Path.GetDirectoryName(root)))
            throw new IOException("The local account folder could not be safely located.");
        return root;
    }

    private static void RequireFolder(string path)
    {
        if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The local account folder could not be safely moved.");
    }

    /// <summary>
    /// Returns "" unless the file holds exactly 32 bytes that parse as an "N" format Guid, so a
    /// truncated or foreign file counts as no generation.
    /// </summary>
    internal static string Generation(string profile)
    {
        string path = Path.Combine(profile, GenerationFile);
        if (!File.Exists(path) || new FileInfo(path).Length != 32) return "";
        string value = File.ReadAllText(path);
        Guid parsed;
        return Guid.TryParseExact(value, "N", out parsed) ? value : "";
    }

    internal static void Stage(string profile, Action<string> writeAccount)
    {
        string root = ProfilePath(profile);
        RequireFolder(root);
        string directory = root + "-new-account";
        // An existing "-new-account" folder is a staged account that Apply has not yet moved in,
        // so a second one is refused.
        if (Directory.Exists(directory)) throw new IOException("Close and reopen the app to finish creating your new account.");
        string generation = Guid.NewGuid().ToString("N");
        string staging = directory + "-" + generation;
        Directory.CreateDirectory(staging);
        writeAccount(staging);
        File.WriteAllText(Path.Combine(staging, GenerationFile), generation);
        // The rename comes last, after the generation file is written, so an interrupted Stage
        // leaves only the uniquely named staging folder and never a partial "-new-account" folder.
        Directory.Move(staging, directory);
    }

    internal static void Apply(string profile, string accountFile, Func<string, bool> hasAccount)
    {
        // The path is built without ProfilePath so that a call with nothing staged returns before
        // the parent-folder check can throw.
        string directory = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "-new-account";
        if (!Directory.Exists(directory)) return;
        string root = ProfilePath(profile);
        RequireFolder(directory);
        string generation = Generation(directory);
        if (generation == "" || !hasAccount(Path.Combine(directory, accountFile)))
            throw new IOException("The new account could not be loaded. The previous data is preserved.");
        // The UTC time to the second plus the generation id keep backup names distinct across
        // repeated applies.
        string backup = root + "-backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + generation;
        bool moved = Directory.Exists(root);
        if (moved) { RequireFolder(root); Directory.Move(root, backup); }
        // If the rename fails and nothing is at root, the backup is moved back before the
        // exception is rethrown, so the previous data stays in place.
        try { Directory.Move(directory, root); }
        catch { if (moved && !Directory.Exists(root)) Directory.Move(backup, root); throw; }
    }
}
