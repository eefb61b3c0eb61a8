using System.IO;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Xz;
using SharpCompress.Readers;

namespace SureUnzip;

/// <summary>
/// Key is what selection and extraction match against; Name is only shown. Directories are skipped
/// when listing, so IsDirectory is always false here.
/// </summary>
public sealed record ArchiveItem(string Key, string Name, long Size, bool IsDirectory);
public sealed record ArchiveListResult(IReadOnlyList<ArchiveItem> Items, bool IsEncrypted);

/// <summary>
/// Three paths exist: single-file .xz/.bz2 streams, random-access archives (.zip, .rar, .7z, .tar)
/// and forward-only readers for everything else. List and Extract must pick the same path for the
/// same file, or keys from the listing will not match during extraction.
/// </summary>
public static class ArchiveService
{
    public static readonly string[] Extensions = [".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".tbz2", ".xz", ".txz", ".lz"];
    public const string DialogFilter = "Archives|*.zip;*.rar;*.7z;*.tar;*.gz;*.tgz;*.bz2;*.tbz2;*.xz;*.txz;*.lz|All files|*.*";

    /// <summary>
    /// This matches by suffix only, so "notes.zip.txt" is rejected while "data.tar.gz" is accepted
    /// through ".gz".
    /// </summary>
    public static bool IsSupported(string path) => Extensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>Walks the exception chain for any signs of a wrong/missing password.</summary>
    public static bool IsPasswordError(Exception ex, bool encryptedContext = false)
    {
        // Wrappers can hide the real cause, so every inner exception is checked, not just the
        // outer one.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is CryptographicException) return true;
            // Matching by type name avoids depending on where those exception types are declared.
            var name = e.GetType().Name;
            // Only these exception types genuinely imply a failed key once encryption is known.
            if (encryptedContext && (name == "DataErrorException" || name == "IncompleteArchiveException"))
                return true;

            var msg = e.Message ?? "";
            if (msg.Contains("password", StringComparison.OrdinalIgnoreCase)) return true;
            if (msg.Contains("decrypt", StringComparison.OrdinalIgnoreCase)) return true;
            // A wrong key often shows up only as corrupt data or a CRC mismatch, which counts as a
            // password failure only when the archive is known to be encrypted.
            if (encryptedContext && (msg.Contains("data error", StringComparison.OrdinalIgnoreCase) || msg.Contains("dataerror", StringComparison.OrdinalIgnoreCase) || msg.Contains("crc", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    /// <summary>True when the failure is a method SharpCompress genuinely can't decode,
    /// regardless of passwords.</summary>
    public static bool IsUnsupportedEntry(Exception ex)
    {
        // Used both to skip candidates in VerifyPassword and to collect failures in Extract; any
        // other exception still propagates.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is NotSupportedException) return true;
            var msg = e.Message ?? "";
            if (msg.Contains("not supported", StringComparison.OrdinalIgnoreCase)) return true;
            if (msg.Contains("pkware encryption", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static ReaderOptions CreateOptions(string? password)
    {
        // With a null or empty password no password is set, so "" behaves the same as no password.
        var o = ReaderOptions.ForFilePath;
        return string.IsNullOrEmpty(password) ? o : o.WithPassword(password);
    }

    /// <summary>Fully decodes the first file entry to verify the password; throws on failure.</summary>
    public static void VerifyPassword(string path, string password)
    {
        var opts = CreateOptions(password);

        if (UseArchiveApi(path))
        {
            using var archive = ArchiveFactory.OpenArchive(path, opts);
            // SharpCompress's IsEncrypted only flags 7z headers, so the authoritative
            // signal for ZIP/RAR is an entry carrying the Encrypted header flag. Try
            // candidate entries and fully decode each until one yields data: a wrong
            // password throws, while an entry SharpCompress can't decode at all is
            // skipped so we move on to the next rather than wrongly blaming the password.
            var candidates = archive.Entries.Where(e => !e.IsDirectory && e.IsEncrypted)
                // LZMA entries last; an AES-encrypted 7z entry can't name its compression and
                // throws, so it ranks as LZMA, what 7z uses.
                .OrderBy(e => { try { return e.CompressionType == CompressionType.LZMA ? 1 : 0; } catch (InvalidFormatException) { return 1; } })
                .ThenBy(e => Math.Max(0L, e.Size)) // smallest first
                .ToList();
            // Unencrypted entries are tried only when nothing is flagged encrypted. The first
            // non-directory entry is used in that case.
            if (candidates.Count == 0)
            {
                var fallbackEntry = archive.Entries.FirstOrDefault(e => !e.IsDirectory);
                if (fallbackEntry is null) return; // nothing decodable: presume the password is fine
                candidates.Add(fallbackEntry);
            }

            foreach (var entry in candidates)
            {
                try
                {
                    using var s = entry.OpenEntryStream();
                    // The entry is decoded to the end because some formats report a bad key only
                    // at the end or through the CRC check.
                    s.CopyTo(Stream.Null);
                    return; // decode succeeded: password is correct
                }
                catch (Exception ex) when (IsUnsupportedEntry(ex))
                {
                    // try the next entry rather than blaming the password
                }
            }
            // Every decodable candidate was unsupported. Don't claim a wrong password here:
            // the caller already decodes fully in Extract and surfaces its own accurate error,
            // so silently continuing avoids telling the user "wrong password" for an archive
            // that merely uses an unsupported method it can never handle.
        }
        else
        {
            using var input = File.OpenRead(path);
            using var reader = ReaderFactory.OpenReader(input, opts);
            while (reader.MoveToNextEntry())
            {
                if (reader.Entry.IsDirectory) continue;
                try
                {
                    reader.WriteEntryTo(Stream.Null);
                    return;
                }
                catch (Exception ex) when (IsUnsupportedEntry(ex))
                {
                    // try the next header rather than blaming the password
                }
            }
            // No header decoded successfully. As above, don't claim a wrong password: the
            // caller's full extraction reports the real error, so don't throw here.
        }
    }

    private static bool UseArchiveApi(string path)
    {
        // This test must stay in step with UseSingleFileStream: ".tar.gz" goes to the reader path,
        // while ".tar.xz" is excluded from single-file handling and so also goes to the reader
        // path.
        var lower = path.ToLowerInvariant();
        return lower.EndsWith(".zip") || lower.EndsWith(".rar") || lower.EndsWith(".7z") || lower.EndsWith(".tar");
    }

    private static bool UseSingleFileStream(string path)
    {
        var lower = Path.GetFileName(path).ToLowerInvariant();
        // Compressed tarballs hold many entries, so they must go through the reader, not be
        // expanded as one file.
        if (lower.EndsWith(".tar.xz") || lower.EndsWith(".txz") || lower.EndsWith(".tar.bz2") || lower.EndsWith(".tbz2")) return false;
        return lower.EndsWith(".xz") || lower.EndsWith(".bz2");
    }

    private static Stream OpenSingleFileDecompressor(Stream input, string path)
    {
        var lower = Path.GetFileName(path).ToLowerInvariant();
        if (lower.EndsWith(".xz")) return new XZStream(input);
        // Concatenated bzip2 streams decompress into one file; the caller disposes input.
        if (lower.EndsWith(".bz2")) return BZip2Stream.Create(input, SharpCompress.Compressors.CompressionMode.Decompress, decompressConcatenated: true, leaveOpen: true, tolerateTruncatedStream: false);

        throw new NotSupportedException($"No single-file decompressor for {Path.GetFileName(path)}");
    }

    /// <summary>
    /// "data.bin.xz" gives "data.bin". This name is also the only key for single-file streams and
    /// blank keys, so List and Extract must derive it the same way.
    /// </summary>
    private static string FallbackName(string archivePath)
        => Path.GetFileNameWithoutExtension(archivePath) is var n && !string.IsNullOrWhiteSpace(n) ? n : "extracted-file";

    /// <summary>Uses the entry's own key, falling back to the output name for absent or blank keys.</summary>
    private static string EntryKey(string key, string archivePath)
    {
        return string.IsNullOrWhiteSpace(key) ? FallbackName(archivePath) : key;
    }

    private static void WriteEntryToDestination(
        string destination, string key, string rawEntryKey,
        Action<string> writeToFile, Action writeToDirectory)
    {
        // A blank raw key has no path to rebuild, so the fallback name is written straight into
        // destination. Entries with a real key keep their folder structure through
        // writeToDirectory.
        if (string.IsNullOrWhiteSpace(rawEntryKey))
        {
            // Just the filename, ignoring paths
            string filePath = Path.Combine(destination, Path.GetFileName(key));
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            writeToFile(filePath);
        }
        else
        {
            writeToDirectory();
        }
    }

    public static ArchiveListResult List(string path, string? password = null)
    {
        var items = new List<ArchiveItem>();
        var opts = CreateOptions(password);
        bool encrypted = false;

        if (UseSingleFileStream(path))
        {
            // Size is -1 because the decompressed length is unknown without decoding; FormatSize
            // shows it as a dash.
            string fallback = FallbackName(path);
            items.Add(new ArchiveItem(fallback, fallback, -1, false));
            return new ArchiveListResult(items, false);
        }

        if (UseArchiveApi(path))
        {
            using var archive = ArchiveFactory.OpenArchive(path, opts);
            var entries = archive.Entries.ToList();
            // Encryption is combined from the archive flag and each entry's flag, since the
            // archive flag alone can miss encrypted entries.
            encrypted = archive.IsEncrypted;
            foreach (var e in entries)
            {
                if (e.IsDirectory) continue;
                encrypted |= e.IsEncrypted;
                string key = EntryKey(e.Key, path);
                items.Add(new ArchiveItem(key, key, e.Size, false));
            }
        }
        else
        {
            using var input = File.OpenRead(path);
            using var reader = ReaderFactory.OpenReader(input, opts);
            while (reader.MoveToNextEntry())
            {
                if (reader.Entry.IsDirectory) continue;
                encrypted |= reader.Entry.IsEncrypted;
                string key = EntryKey(reader.Entry.Key, path);
                items.Add(new ArchiveItem(key, key, reader.Entry.Size, false));
            }
        }
        // Sorting by key without regard to case only affects display order; extraction follows
        // archive order.
        items.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
        return new ArchiveListResult(items, encrypted);
    }

    public static IReadOnlyList<string> Extract(string path,
        IReadOnlySet<string> selectedKeys, string destination,
        IProgress<(int done, int total, string name)> progress, CancellationToken ct,
        string? password = null)
    {
        Directory.CreateDirectory(destination);
        var extractOptions = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
        var opts = CreateOptions(password);

        // The total counts selected keys, not matched entries. If a key is missing or appears
        // twice, done may end below or above the total.
        int total = selectedKeys.Count, done = 0;
        var failed = new List<string>();
        // Progress is reported even when an entry fails as unsupported. Other exceptions stop the
        // whole extraction and skip reporting.
        void Report(string name) => progress.Report((++done, total, name));
        void ExtractEntry(Action extract, string key)
        {
            try { extract(); }
            catch (Exception ex) when (IsUnsupportedEntry(ex)) { failed.Add(key); }
            Report(key);
        }

        // Handle single file streams first, as they're not archives
        if (UseSingleFileStream(path))
        {
            string key = FallbackName(path);
            if (selectedKeys.Contains(key))
            {
                ExtractEntry(() =>
                {
                    string filePath = Path.Combine(destination, Path.GetFileName(key));
                    using var input = File.OpenRead(path);
                    using var decompress = OpenSingleFileDecompressor(input, path);
                    using var outStream = File.Create(filePath);
                    decompress.CopyTo(outStream);
                }, key);
            }
            return failed;
        }

        if (UseArchiveApi(path))
        {
            using var archive = ArchiveFactory.OpenArchive(path, opts);
            var entries = archive.Entries.ToList();

            // Solid and 7z archives decode entries in sequence, so a single forward pass avoids
            // decompressing the data again for each entry.
            bool useStreaming = archive.Type == ArchiveType.SevenZip || archive.IsSolid;

            if (useStreaming)
            {
                using var reader = archive.ExtractAllEntries();
                while (reader.MoveToNextEntry())
                {
                    // Cancellation is checked only between entries; an entry already being written
                    // finishes first.
                    ct.ThrowIfCancellationRequested();
                    string key = EntryKey(reader.Entry.Key, path);
                    if (!reader.Entry.IsDirectory && selectedKeys.Contains(key))
                    {
                        ExtractEntry(() => WriteEntryToDestination(destination, key, reader.Entry.Key,
                            file => { using var fs = File.Create(file); reader.WriteEntryTo(fs); },
                            () => reader.WriteEntryToDirectory(destination, extractOptions)), key);
                    }
                }
            }
            else
            {
                foreach (var entry in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    if (entry.IsDirectory) continue;
                    string key = EntryKey(entry.Key, path);
                    if (selectedKeys.Contains(key))
                    {
                        ExtractEntry(() => WriteEntryToDestination(destination, key, entry.Key,
                            file => { using var fs = File.Create(file); entry.WriteTo(fs); },
                            () => entry.WriteToDirectory(destination, extractOptions)), key);
                    }
                }
            }
        }
        else
        {
            using var input = File.OpenRead(path);
            using var reader = ReaderFactory.OpenReader(input, opts);
            while (reader.MoveToNextEntry())
            {
                ct.ThrowIfCancellationRequested();
                string key = EntryKey(reader.Entry.Key, path);
                if (!reader.Entry.IsDirectory && selectedKeys.Contains(key))
                {
                    ExtractEntry(() => WriteEntryToDestination(destination, key, reader.Entry.Key,
                        file => { using var fs = File.Create(file); reader.WriteEntryTo(fs); },
                        () => reader.WriteEntryToDirectory(destination, extractOptions)), key);
                }
            }
        }
        return failed;
    }

    public static string FormatSize(long bytes)
    {
        // Unknown sizes are negative and show as a dash.
        if (bytes < 0) return "—";
        if (bytes < 1024) return $"{bytes} B";
        // 1536 bytes shows as "1.5 KB", and 1024 bytes as "1 KB" because the '#' digit is dropped
        // when it is zero.
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
        // Gigabytes get two decimals, for example 1610612736 shows as "1.5 GB".
        return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
    }

    public static string IconFor(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or ".svg" or ".ico" => "🖼\uFE0F",
        ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm" => "🎬",
        ".mp3" or ".wav" or ".flac" or ".ogg" or ".m4a" => "🎵",
        ".pdf" => "📕",
        ".doc" or ".docx" or ".rtf" => "📄",
        ".xls" or ".xlsx" or ".csv" => "📊",
        ".ppt" or ".pptx" => "📽\uFE0F",
        ".txt" or ".md" or ".log" => "🗒\uFE0F",
        ".exe" or ".msi" or ".dll" => "⚙\uFE0F",
        ".zip" or ".rar" or ".7z" or ".tar" or ".gz" => "📦",
        ".js" or ".ts" or ".cs" or ".py" or ".html" or ".css" or ".json" or ".xml" or ".xaml" => "💻",
        ".ttf" or ".otf" or ".woff" or ".woff2" => "🔤",
        _ => "📃"
    };
}
