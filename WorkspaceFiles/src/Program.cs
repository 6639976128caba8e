/*
 * Reads one JSON request line from standard input, runs one file operation confined to a workspace
 * root, and prints one JSON reply. Run must set the shared static Root and Denied before Resolve,
 * CheckName or List are used, and it validates the target path before choosing the method. Each
 * file or directory is opened through OpenChecked, and DirectoryGuard keeps every ancestor
 * directory of the target open while the operation runs. Writes first store a DPAPI-encrypted
 * backup journal outside the workspace, then write a temporary file and move it over the target.
 * Any failure becomes a short lowercase error code and exit code 70.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

internal static class WorkspaceFiles
{
    /// <summary>
    /// No byte-order mark, and invalid UTF-8 throws instead of being replaced. That is why
    /// non-UTF-8 files fail in read and are skipped in search.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// The 32 MiB limit leaves room above the 30 MiB request-line cap checked in Main.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
    /// <summary>
    /// Full workspace path without a trailing backslash, set by Run. Inside and Resolve compare
    /// against it.
    /// </summary>
    private static string Root;
    /// <summary>
    /// Full paths from the request's denyRoots. Resolve rejects anything equal to or below one of
    /// them.
    /// </summary>
    private static List<string> Denied;
    /// <summary>
    /// Default size cap of 512 KiB for text reads, edits and writes. Binary methods and open pass
    /// 20 MiB instead.
    /// </summary>
    private const int MaxFile = 512 * 1024;

    /// <summary>
    /// Sequential layout so the fields line up with the structure that GetFileInformationByHandle
    /// fills. Only attributes and links are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint attributes, createdLow, createdHigh, accessLow, accessHigh, writtenLow, writtenHigh, volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string source, string destination, uint flags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr ShellExecute(IntPtr window, string operation, string file, string parameters, string directory, int show);

    /// <summary>
    /// Returns the fallback only when the key is absent. A present key whose value is not a string
    /// yields null, so "path": 5 resolves to Root.
    /// </summary>
    private static string StringOf(Dictionary<string, object> data, string key, string fallback = null)
    {
        object value;
        return data.TryGetValue(key, out value) ? value as string : fallback;
    }

    /// <summary>
    /// Appending a backslash keeps sibling prefixes out, so "C:\work" does not contain
    /// "C:\workshop". Both arguments must lack a trailing backslash.
    /// </summary>
    private static bool Inside(string path, string root)
    {
        return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercase hex SHA-256, 64 characters. Callers compare it case-insensitively with hashes from
    /// the request.
    /// </summary>
    private static string Digest(byte[] bytes)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Opens every directory from below the drive root down to the given directory and keeps the
    /// handles until disposed. Their share mode leaves out delete sharing, so the chain cannot be
    /// renamed or removed in the meantime.
    /// </summary>
    private sealed class DirectoryGuard : IDisposable
    {
        private readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();
        public DirectoryGuard(string directory, bool create = false)
        {
            try
            {
                // For "C:\w\a" this starts at "C:\" and opens "C:\w", then "C:\w\a". The drive
                // root itself is not opened.
                string drive = Path.GetPathRoot(directory), current = drive;
                foreach (string part in directory.Substring(drive.Length).Split('\\'))
                {
                    current = Path.Combine(current, part);
                    if (!Directory.Exists(current))
                    {
                        // Missing directories are created only inside Root. A missing directory
                        // elsewhere makes OpenChecked throw file_unavailable.
                        if (create && Inside(current, Root)) Directory.CreateDirectory(current);
                    }
                    handles.Add(OpenChecked(current, true));
                }
            }
            catch { Dispose(); throw; }
        }
        public void Dispose()
        {
            // Closes the deepest directory first, in the reverse of the opening order.
            for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose();
            handles.Clear();
        }
    }

    /// <summary>
    /// Checks one path segment. Rejected are "." and "..", names that Windows would alter by
    /// stripping a trailing dot or space, colons, and reserved device names even with an extension,
    /// such as "nul.txt". Sensitive names and extensions are matched case-insensitively.
    /// </summary>
    private static void CheckName(string name)
    {
        string lower = name.ToLowerInvariant();
        if (name == "." || name == ".." || name.EndsWith("." ) || name.EndsWith(" ") || name.Contains(":") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            Regex.IsMatch(lower, "^(con|prn|aux|nul|com[0-9]|lpt[0-9])($|\\.)") || lower.StartsWith(".env") || lower.StartsWith(".elnerex") ||
            new[] { ".git", ".ssh", ".gnupg", ".aws", ".azure", ".dsh", ".runtime", ".tmp", "credentials", "credentials.json", "secrets.json", "id_rsa", "id_ed25519", "node_modules", "__pycache__" }.Contains(lower) ||
            new[] { ".pem", ".key", ".pfx", ".p12", ".keystore", ".jks", ".exe", ".dll", ".pyd", ".db", ".sqlite", ".sqlite3" }.Contains(Path.GetExtension(lower)))
            throw new ArgumentException("path_denied");
    }

    /// <summary>
    /// Blank or "." means Root. Absolute and slash-led paths are refused, and each segment goes
    /// through CheckName before combining, so "docs/../x" fails on "..".
    /// </summary>
    private static string Resolve(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative == ".") return Root;
        if (Path.IsPathRooted(relative) || relative.StartsWith("\\") || relative.StartsWith("/")) throw new ArgumentException("path_denied");
        foreach (string part in relative.Replace('/', '\\').Split('\\')) CheckName(part);
        string result = Path.GetFullPath(Path.Combine(Root, relative));
        // The normalised path must still be within Root and outside every denied root.
        if (!Inside(result, Root) || Denied.Any(path => Inside(result, path))) throw new ArgumentException("path_denied");
        return result;
    }

    /// <summary>
    /// Opens an existing item without following it if it is a link. It returns the handle only
    /// after the checks below, and disposes it on any failure.
    /// </summary>
    private static SafeFileHandle OpenChecked(string path, bool directory)
    {
        var handle = CreateFile(path, directory ? 0x80u : 0x80000000u, 0x00000003u, IntPtr.Zero, 3u, 0x00200000u | (directory ? 0x02000000u : 0u), IntPtr.Zero);
        if (handle.IsInvalid) { handle.Dispose(); throw new IOException("file_unavailable"); }
        try
        {
            // Attribute bit 0x400 matches FileAttributes.ReparsePoint. Files must also have
            // exactly one link, so hard-linked files are refused.
            FileInformation info; if (!GetFileInformationByHandle(handle, out info) || (info.attributes & 0x400) != 0 || (!directory && info.links != 1)) throw new IOException("link_denied");
            var builder = new StringBuilder(32768); uint length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
            // A returned length at or above capacity means the buffer was too small and the path
            // is incomplete.
            if (length == 0 || length >= builder.Capacity) throw new IOException("path_unavailable");
            string opened = builder.ToString(); if (opened.StartsWith(@"\\?\")) opened = opened.Substring(4);
            // The path the system actually opened must equal the requested full path. A junction
            // in a parent or a short 8.3 name therefore fails with link_denied, while case
            // differences pass.
            if (!opened.Equals(Path.GetFullPath(path).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException("link_denied");
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }

    /// <summary>
    /// Reads the whole file through a checked handle. The size cap is tested before allocating, and
    /// a short read means the file shrank.
    /// </summary>
    private static byte[] Read(string path, int maximum = MaxFile)
    {
        using (var handle = OpenChecked(path, false))
        using (var stream = new FileStream(handle, FileAccess.Read))
        {
            if (stream.Length > maximum) throw new IOException("file_too_large");
            byte[] content = new byte[(int)stream.Length]; int offset = 0, read;
            while (offset < content.Length && (read = stream.Read(content, offset, content.Length - offset)) > 0) offset += read;
            if (offset != content.Length) throw new IOException("file_changed"); return content;
        }
    }

    /// <summary>
    /// Lists up to 1000 accepted entries, sorted case-insensitively. Entries with denied names,
    /// under denied roots, with reparse points, or failing to open are skipped silently.
    /// </summary>
    private static List<object> List(string path)
    {
        using (new DirectoryGuard(path))
        {
            var result = new List<object>();
        foreach (string item in Directory.EnumerateFileSystemEntries(path).OrderBy(item => item, StringComparer.OrdinalIgnoreCase))
        {
            if (result.Count >= 1000) break;
            try
            {
                // Resolve is called only so that it throws on a denied path. Its result is not
                // used.
                CheckName(Path.GetFileName(item)); Resolve(item.Substring(Root.Length).TrimStart('\\'));
                var attributes = File.GetAttributes(item); if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                bool directory = (attributes & FileAttributes.Directory) != 0;
                // The handle is opened only to validate the entry. Paths are relative to Root with
                // forward slashes, and directories report size 0.
                using (var handle = OpenChecked(item, directory)) result.Add(new { name = Path.GetFileName(item), path = item.Substring(Root.Length).TrimStart('\\').Replace('\\', '/'), directory, size = directory ? 0L : new FileInfo(item).Length });
            }
            catch (ArgumentException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
            return result;
        }
    }

    /// <summary>
    /// Copies HEAD, index, packed-refs, shallow, refs and object files from the workspace .git into
    /// a new .git under the stage directory. The request's path plays no part here.
    /// </summary>
    private static object GitSnapshot(Dictionary<string, object> request)
    {
        string git = Path.Combine(Root, ".git"); if (!Directory.Exists(git)) throw new ArgumentException("git_repository_unavailable");
        string jobs = Path.GetFullPath(StringOf(request, "jobsRoot")).TrimEnd('\\'), stage = Path.GetFullPath(StringOf(request, "stageRoot")).TrimEnd('\\');
        // The stage must lie strictly below jobsRoot, have a last segment beginning "job-", and
        // sit outside the workspace.
        if (!Inside(stage, jobs) || stage.Equals(jobs, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(stage).StartsWith("job-", StringComparison.Ordinal) || Inside(stage, Root)) throw new ArgumentException("stage_invalid");
        using (var workspaceGuard = new DirectoryGuard(git))
        using (var stageGuard = new DirectoryGuard(stage))
        {
            // The stage's .git must not exist yet, so a snapshot never merges into an earlier one.
            string destination = Path.Combine(stage, ".git"); if (Directory.Exists(destination) || File.Exists(destination)) throw new ArgumentException("stage_invalid"); Directory.CreateDirectory(destination);
            var files = new List<string>();
            foreach (string item in new[] { "HEAD", "index", "packed-refs", "shallow" }) if (File.Exists(Path.Combine(git, item))) files.Add(Path.Combine(git, item));
            var queue = new Queue<string>();
            if (Directory.Exists(Path.Combine(git, "refs"))) queue.Enqueue(Path.Combine(git, "refs"));
            string objects = Path.Combine(git, "objects");
            // Queues only object buckets named by two lowercase hex digits, or "pack".
            if (Directory.Exists(objects)) using (var objectGuard = new DirectoryGuard(objects)) foreach (string bucket in Directory.EnumerateDirectories(objects)) if (Regex.IsMatch(Path.GetFileName(bucket), "^(?:[0-9a-f]{2}|pack)$")) queue.Enqueue(bucket);
            // Breadth-first walk capped at 2000 directories. Unlike List, a reparse point here
            // aborts the whole snapshot.
            int directories = 0; while (queue.Count > 0) { string current = queue.Dequeue(); if (++directories > 2000) throw new IOException("git_snapshot_too_large"); using (var currentGuard = new DirectoryGuard(current)) foreach (string entry in Directory.EnumerateFileSystemEntries(current)) {
                    if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new IOException("link_denied");
                    // Only directories under refs are walked further. Subdirectories inside object
                    // buckets are ignored.
                    if (Directory.Exists(entry)) { if (Inside(entry, Path.Combine(git, "refs"))) queue.Enqueue(entry); }
                    else if (Inside(entry, Path.Combine(git, "refs")) || Regex.IsMatch(Path.GetFileName(entry), "^(?:[0-9a-f]{38}|pack-[0-9a-f]{40}\\.(?:pack|idx|rev))$")) files.Add(entry);
                    if (files.Count > 10000) throw new IOException("git_snapshot_too_large"); }
            }
            // Sizes are added before copying, so the 128 MiB cap stops the copy at the file that
            // would exceed it.
            long total = 0; foreach (string source in files) {
                string target = Path.Combine(destination, source.Substring(git.Length).TrimStart('\\'));
                using (var sourceGuard = new DirectoryGuard(Path.GetDirectoryName(source)))
                using (var handle = OpenChecked(source, false))
                using (var input = new FileStream(handle, FileAccess.Read)) {
                    // CreateNew fails if the target exists. Flush(true) writes the data through to
                    // disk before the next file.
                    total += input.Length; if (total > 128L * 1024L * 1024L) throw new IOException("git_snapshot_too_large"); Directory.CreateDirectory(Path.GetDirectoryName(target)); using (var targetGuard = new DirectoryGuard(Path.GetDirectoryName(target))) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
                }
            }
            // A fresh minimal config replaces the workspace's own, which is never copied.
            File.WriteAllText(Path.Combine(destination, "config"), "[core]\nrepositoryformatversion = 0\nfilemode = false\nbare = false\n", Utf8);
            return new { objects = files.Count, bytes = total, isolation = "neutral-no-remotes-hooks-filters-or-credentials" };
        }
    }

    private static object Run(Dictionary<string, object> request)
    {
        // Trimming the backslash turns "C:\" into "C:", which the length check below then rejects,
        // so drive roots cannot be workspaces.
        Root = Path.GetFullPath(StringOf(request, "root")).TrimEnd('\\');
        if (Root.StartsWith(@"\\") || Root.Length < 4 || !Directory.Exists(Root)) throw new ArgumentException("workspace_invalid");
        // A root inside the Windows, program, or shared or per-user application data folders is
        // refused.
        foreach (var special in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        { string protectedPath = Environment.GetFolderPath(special); if (!string.IsNullOrEmpty(protectedPath) && Inside(Root, protectedPath.TrimEnd('\\'))) throw new ArgumentException("workspace_denied"); }
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(profile))
        {
            string profileParent = Path.GetDirectoryName(profile);
            // Refuses the profile itself, its AppData, and anything under the profile's parent
            // that is not inside this profile. With profile C:\Users\a, C:\Users\a\src passes,
            // while C:\Users and C:\Users\b\x fail.
            if (Root.Equals(profile, StringComparison.OrdinalIgnoreCase) || Inside(Root, Path.Combine(profile, "AppData")) || (!string.IsNullOrEmpty(profileParent) && Inside(Root, profileParent) && !Inside(Root, profile))) throw new ArgumentException("workspace_denied");
        }
        // Without denyRoots the list stays empty. Each element is cast to string, so other element
        // types throw.
        Denied = new List<string>(); object value; if (request.TryGetValue("denyRoots", out value)) foreach (object path in (IEnumerable)value) Denied.Add(Path.GetFullPath((string)path).TrimEnd('\\'));
        if (Denied.Any(deniedRoot => Inside(Root, deniedRoot))) throw new ArgumentException("workspace_denied");
        string method = StringOf(request, "method");
        // The target is resolved for every method, so a denied path fails even the git methods,
        // which do not use it.
        string target = Resolve(StringOf(request, "path", "."));
        if (method == "git_snapshot") return GitSnapshot(request);
        // Echoes back the requested paths that pass Resolve and, when they are existing files, the
        // checked open. Missing paths and directories are kept. Failing paths are dropped without
        // an error.
        if (method == "git_filter")
        {
            var allowed = new List<string>();
            foreach (object item in (IEnumerable)request["paths"])
            {
                if (allowed.Count > 10000) throw new ArgumentException("git_snapshot_too_large");
                try { string p = Resolve((string)item); if (File.Exists(p)) using (var guard = new DirectoryGuard(Path.GetDirectoryName(p))) using (OpenChecked(p, false)) {} allowed.Add((string)item); }
                catch (ArgumentException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return new { paths = allowed };
        }
        if (method == "list") return new { entries = List(target) };
        // The file is re-read and hashed before the extension check, so a mismatched
        // expectedSha256 reports file_changed even for an unsupported type.
        if (method == "open" || method == "reveal")
        {
            using (new DirectoryGuard(Path.GetDirectoryName(target))) {
            byte[] opened = Read(target, 20 * 1024 * 1024);
            if (!Digest(opened).Equals(StringOf(request, "expectedSha256"), StringComparison.OrdinalIgnoreCase)) throw new IOException("file_changed");
            string[] allowed = new[] { ".txt", ".md", ".csv", ".docx", ".xlsx", ".pdf" };
            if (!allowed.Contains(Path.GetExtension(target).ToLowerInvariant())) throw new ArgumentException("format_not_supported");
            // "reveal" starts Explorer with the file selected instead of opening the file.
            IntPtr handle = method == "open" ? ShellExecute(IntPtr.Zero, "open", target, null, Path.GetDirectoryName(target), 1) : ShellExecute(IntPtr.Zero, "open", "explorer.exe", "/select,\"" + target + "\"", null, 1);
            // ShellExecute results of 32 or below signal failure.
            if (handle.ToInt64() <= 32) throw new IOException("open_failed"); return new { opened = true };
            }
        }
        // Returns the raw bytes as base64 together with their hash, for files up to 20 MiB.
        if (method == "read_binary") { using (new DirectoryGuard(Path.GetDirectoryName(target))) { byte[] bytes = Read(target, 20 * 1024 * 1024); return new { base64 = Convert.ToBase64String(bytes), sha256 = Digest(bytes), size = bytes.Length }; } }
        if (method == "read")
        {
            using (new DirectoryGuard(Path.GetDirectoryName(target))) {
            // Strict decoding throws on invalid UTF-8. Text that decodes but contains NUL is
            // rejected as binary.
            byte[] bytes = Read(target); string text = Utf8.GetString(bytes); if (text.Contains("\0")) throw new ArgumentException("binary_file");
            // offset and limit count UTF-16 characters, not bytes.
            int offset = request.TryGetValue("offset", out value) ? Math.Max(0, Convert.ToInt32(value)) : 0;
            int limit = request.TryGetValue("limit", out value) ? Math.Max(1, Math.Min(200000, Convert.ToInt32(value))) : 100000;
            // With 250000 characters and no offset or limit, take is 100000 and truncated is true.
            // An offset of 300000 clamps to 250000, giving empty content.
            offset = Math.Min(offset, text.Length); int take = Math.Min(limit, text.Length - offset);
            return new { content = text.Substring(offset, take), sha256 = Digest(bytes), size = bytes.Length, offset, truncated = offset + take < text.Length };
        }
        }
        if (method == "write" || method == "edit" || method == "write_binary")
        {
            // Missing parent directories inside Root are created while the guard opens the chain.
            using (new DirectoryGuard(Path.GetDirectoryName(target), true)) {
            if (target.Equals(Root, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("path_denied");
            bool existed = File.Exists(target); byte[] original = existed ? Read(target, method == "write_binary" ? 20 * 1024 * 1024 : MaxFile) : new byte[0];
            // An existing file may be changed only with an expectedSha256 equal to its current
            // hash. A new file must come with no expectation.
            string expected = StringOf(request, "expectedSha256"); if (existed) { if (string.IsNullOrEmpty(expected) || !expected.Equals(Digest(original), StringComparison.OrdinalIgnoreCase)) throw new IOException("file_changed_read_first"); } else if (!string.IsNullOrEmpty(expected)) throw new IOException("file_changed");
            string content = StringOf(request, "content");
            if (method == "edit") {
                if (!existed) throw new IOException("file_unavailable");
                string oldText = StringOf(request, "oldText"), newText = StringOf(request, "newText");
                // edit builds the content from the current file and ignores the request's content.
                content = Utf8.GetString(original);
                if (string.IsNullOrEmpty(oldText) || newText == null) throw new ArgumentException("invalid_edit");
                int index = content.IndexOf(oldText, StringComparison.Ordinal);
                // The old text must occur exactly once. The second search starts one character
                // after the first match, so overlapping repeats count too. For example, "aa" in
                // "aaa" is not unique.
                if (index < 0 || content.IndexOf(oldText, index + 1, StringComparison.Ordinal) >= 0) throw new ArgumentException("edit_not_unique");
                // Replacing "b" with "xy" in "abc" gives "axyc".
                content = content.Substring(0, index) + newText + content.Substring(index + oldText.Length);
            }
            // write_binary takes its data from base64, so only the text methods need content.
            if (content == null && method != "write_binary") throw new ArgumentException("content_required");
            byte[] final = method == "write_binary" ? Convert.FromBase64String(StringOf(request, "base64")) : Utf8.GetBytes(content); if (final.Length > (method == "write_binary" ? 20 * 1024 * 1024 : MaxFile)) throw new ArgumentException("file_too_large");
            // The backup root is normalised and must not lie inside the workspace.
            string backupRoot = Path.GetFullPath(StringOf(request, "backupRoot")); if (Inside(backupRoot, Root)) throw new ArgumentException("backup_outside_workspace_required");
            // The account, root and target string is passed as DPAPI entropy, so unprotecting
            // needs the same values under the same user. The journal holds the path, the existed
            // flag and the original bytes.
            Directory.CreateDirectory(backupRoot); string backupId = Guid.NewGuid().ToString("N"); string account = StringOf(request, "accountScope"); if (string.IsNullOrEmpty(account)) throw new ArgumentException("account_scope_required"); byte[] aad = Utf8.GetBytes("ELNEREX-Agent-backup-v1:" + account + ":" + Root + ":" + target); byte[] journal = Utf8.GetBytes(Json.Serialize(new { path = target, existed, content = Convert.ToBase64String(original) }));
            // The journal is saved before the target is touched. The plaintext buffer is then
            // zeroed.
            byte[] encryptedJournal = ProtectedData.Protect(journal, aad, DataProtectionScope.CurrentUser); File.WriteAllBytes(Path.Combine(backupRoot, backupId + ".dpapi"), encryptedJournal); Array.Clear(journal, 0, journal.Length);
            // The temporary name starts with ".elnerex", which CheckName denies, so it never shows
            // in listings and cannot be requested. It sits in the target's directory.
            string temp = Path.Combine(Path.GetDirectoryName(target), ".elnerex-write-" + Guid.NewGuid().ToString("N") + ".tmp");
            try { using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { output.Write(final, 0, final.Length); output.Flush(true); }
                // The target is hashed again just before replacing, to catch a change since the
                // first read. A new target must still not exist.
                if (existed) { if (!Digest(Read(target, method == "write_binary" ? 20 * 1024 * 1024 : MaxFile)).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("file_changed"); }
                else if (File.Exists(target) || Directory.Exists(target)) throw new IOException("file_changed");
                // The move replaces an existing target and writes through. Until it succeeds, the
                // finally block deletes the temporary file.
                if (!MoveFileEx(temp, target, 0x1 | 0x8)) throw new IOException("atomic_write_failed");
                // Text methods also return the previous content when it is at most 65536 bytes,
                // otherwise null.
                return new { sha256 = Digest(final), size = final.Length, backupId, existed, content = method != "write_binary" && original.Length <= 65536 ? Utf8.GetString(original) : null }; }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        }
        // Breadth-first search from the target using List. It stops after 500 files, 20 MiB read,
        // 100 matches or 200 expanded directories.
        if (method == "search")
        {
            string query = StringOf(request, "query"); if (string.IsNullOrEmpty(query) || query.Length > 1000) throw new ArgumentException("invalid_query");
            var matches = new List<object>(); var queue = new Queue<string>(); queue.Enqueue(target); int scanned = 0; long bytes = 0; int expanded = 0;
            while (queue.Count > 0 && scanned < 500 && bytes < 20 * 1024 * 1024 && matches.Count < 100 && expanded++ < 200)
            {
                string current = queue.Dequeue();
                foreach (object entry in List(current))
                {
                    // A JSON round trip turns List's anonymous objects into dictionaries so their
                    // fields can be read.
                    var data = Json.Deserialize<Dictionary<string, object>>(Json.Serialize(entry));
                    string item = Resolve((string)data["path"]);
                    if ((bool)data["directory"]) { queue.Enqueue(item); continue; }
                    // scanned counts every file attempted, including ones that later fail to read.
                    if (scanned++ >= 500 || matches.Count >= 100) break;
                    // Matching is a case-insensitive substring test per line. Lines split on '\n'
                    // keep any '\r', and snippets are capped at 300 characters.
                    try { using (new DirectoryGuard(Path.GetDirectoryName(item))) { byte[] raw = Read(item); bytes += raw.Length; string text = Utf8.GetString(raw); if (text.Contains("\0")) continue; var lines = text.Split('\n'); for (int i = 0; i < lines.Length && matches.Count < 100; i++) if (lines[i].IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) matches.Add(new { path = data["path"], line = i + 1, snippet = lines[i].Length > 300 ? lines[i].Substring(0, 300) : lines[i] }); } }
                    catch (IOException) { } catch (DecoderFallbackException) { } catch (UnauthorizedAccessException) { }
                }
            }
            // truncated is true if any directory was left unexpanded or any limit was reached.
            return new { matches, truncated = queue.Count > 0 || matches.Count >= 100 || scanned >= 500 || bytes >= 20 * 1024 * 1024 };
        }
        throw new ArgumentException("unknown_method");
    }

    /// <summary>
    /// Returns 0 with {ok:true,value} or 70 with {ok:false,error}, always as one JSON line.
    /// </summary>
    public static int Main()
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            Console.InputEncoding = new UTF8Encoding(false, true);
            // A null line means the input ended before any request arrived.
            string line = Console.In.ReadLine(); if (line == null || line.Length > 30 * 1024 * 1024) throw new ArgumentException("request_too_large");
            Console.WriteLine(Json.Serialize(new { ok = true, value = Run(Json.Deserialize<Dictionary<string, object>>(line)) }));
            return 0;
        }
        catch (Exception error)
        {
            // Only messages that look like codes, 1 to 60 lowercase letters or underscores, are
            // passed on. "path_denied" passes, while a framework message such as "Value cannot be
            // null." becomes workspace_operation_failed.
            string code = error.Message; if (!Regex.IsMatch(code ?? "", "^[a-z_]{1,60}$")) code = "workspace_operation_failed";
            Console.WriteLine(Json.Serialize(new { ok = false, error = code }));
            return 70;
        }
    }
}
