/*
 * Lists every file under a root as a FileEntry and hashes file contents. Scan walks the tree
 * recursively, skips inaccessible entries and system or temporary files, and updates a Progress
 * object as each file is kept.
 */
namespace HeadlinerLibrary.Engine;

public sealed class Progress { public long Done; public long Total; public volatile string Phase = "idle"; public volatile string Message = ""; public volatile bool Failed; }

public static class Scanner
{
    public static List<FileEntry> Scan(string root, Progress? p = null)
    {
        var list = new List<FileEntry>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.Temporary };
        var full = Path.GetFullPath(root);
        foreach (var fi in new DirectoryInfo(full).EnumerateFiles("*", options))
        {
            // Forward slashes make the folder checks below work the same way on Windows paths.
            var rel = Path.GetRelativePath(full, fi.FullName).Replace('\\', '/');
            // Skips NAS thumbnail folders (@eaDir) and recycle-bin folders (#recycle) anywhere in
            // the tree, the top level included.
            if (rel.Contains("/@eaDir/") || rel.StartsWith("@eaDir/") || rel.Contains("/#recycle/") || rel.StartsWith("#recycle/")) continue;
            list.Add(new FileEntry(rel, fi.Length, new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeSeconds()));
            // Done counts only the files that were kept; Total is not set here.
            if (p != null) { p.Done = list.Count; p.Message = rel; }
        }
        return list;
    }
    public static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        // Returns the digest as uppercase hex.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
    }
}
