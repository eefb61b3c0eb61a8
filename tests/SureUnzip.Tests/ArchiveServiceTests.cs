/*
 * Tests ArchiveService against archives built during the test in a temporary folder and against
 * fixture files read from Data beside the test assembly. The helpers share one layout: Extract
 * writes into out under the temporary folder, and Out reads a file back by its entry key, so
 * assertions compare extracted text directly. xUnit creates a new instance for each test, so each
 * test gets its own folder, which Dispose deletes.
 */
using System.Formats.Tar;
using System.IO.Compression;
using SharpCompress.Common;
using SharpCompress.Compressors.BZip2;

namespace SureUnzip.Tests;

public sealed class ArchiveServiceTests : IDisposable
{
    /// <summary>
    /// The prefix only labels the folder; CreateTempSubdirectory supplies a unique name for each
    /// instance.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sureunzip-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Fixtures are resolved from the test output directory, so they have to be copied there at
    /// build time.
    /// </summary>
    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>Reports at once on the calling thread, unlike Progress, so the test can count.</summary>
    private sealed class Recorder : IProgress<(int done, int total, string name)>
    {
        /// <summary>
        /// Reports are kept in order so a test can compare the exact done and total sequence.
        /// </summary>
        public readonly List<(int done, int total, string name)> Reports = [];
        public void Report((int done, int total, string name) value) => Reports.Add(value);
    }

    /// <summary>
    /// With no Recorder given, a new one is used, and the token never cancels.
    /// </summary>
    private IReadOnlyList<string> Extract(string path, string[] keys, string? password = null, Recorder? progress = null)
        => ArchiveService.Extract(path, keys.ToHashSet(), Path.Combine(_dir, "out"), progress ?? new Recorder(), CancellationToken.None, password);

    private string Out(string key) => File.ReadAllText(Path.Combine(_dir, "out", key));

    [Fact]
    public void Zip_lists_sorted_files_and_extracts_only_the_chosen_ones()
    {
        var zip = Path.Combine(_dir, "t.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // A bare directory entry is added; the three keys expected below show that listing
            // leaves it out.
            archive.CreateEntry("docs/");
            foreach (var (key, text) in new[] { ("Z.txt", "z"), ("docs/b.txt", "bbb"), ("docs/a/c.txt", "cc") })
                using (var w = new StreamWriter(archive.CreateEntry(key).Open())) w.Write(text);
        }

        var list = ArchiveService.List(zip);
        Assert.False(list.IsEncrypted);
        // Z.txt sorts after the lowercase docs keys, so the order ignores case: an ordinal sort
        // would put Z (0x5A) before d (0x64).
        Assert.Equal(["docs/a/c.txt", "docs/b.txt", "Z.txt"], list.Items.Select(i => i.Key));
        // The sizes follow the sorted keys: c.txt has 2 bytes, b.txt 3 and Z.txt 1.
        Assert.Equal([2L, 3L, 1L], list.Items.Select(i => i.Size));

        var progress = new Recorder();
        Assert.Empty(Extract(zip, ["docs/b.txt", "Z.txt"], progress: progress));
        Assert.Equal("bbb", Out("docs/b.txt"));
        Assert.Equal("z", Out("Z.txt"));
        Assert.False(File.Exists(Path.Combine(_dir, "out", "docs", "a", "c.txt")));
        // Two chosen files give done values of 1 and then 2 against a total of 2, so total counts
        // the chosen files, not every entry in the archive.
        Assert.Equal([(1, 2), (2, 2)], progress.Reports.Select(r => (r.done, r.total)));
    }

    [Fact]
    public void Tar_gz_goes_through_the_reader()
    {
        // CreateDirectory returns sub, and its Parent is src, so one call creates both folders.
        var src = Directory.CreateDirectory(Path.Combine(_dir, "src", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(src, "sub", "one.txt"), "one");
        File.WriteAllText(Path.Combine(src, "two.txt"), "two");
        var tgz = Path.Combine(_dir, "t.tar.gz");
        using (var gz = new GZipStream(File.Create(tgz), CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(src, gz, false);

        Assert.Equal(["sub/one.txt", "two.txt"], ArchiveService.List(tgz).Items.Select(i => i.Key));
        Assert.Empty(Extract(tgz, ["sub/one.txt", "two.txt"]));
        Assert.Equal("one", Out("sub/one.txt"));
        Assert.Equal("two", Out("two.txt"));
    }

    [Fact]
    public void Single_file_xz_and_bz2_are_named_after_the_file()
    {
        var bz2 = Path.Combine(_dir, "data.bin.bz2");
        using (var s = BZip2Stream.Create(File.Create(bz2), SharpCompress.Compressors.CompressionMode.Compress, false, false, false))
            s.Write("bz2 data"u8);

        foreach (var (path, name, text) in new[] { (bz2, "data.bin", "bz2 data"), (Data("note.txt.xz"), "note.txt", "xz data\n") })
        {
            var item = Assert.Single(ArchiveService.List(path).Items);
            // A single compressed file lists one item whose key and name are the file name without
            // the last extension, with size -1, which FormatSize shows as a dash.
            Assert.Equal((name, name, -1L), (item.Key, item.Name, item.Size));
            Assert.Empty(Extract(path, [name]));
            Assert.Equal(text, Out(name));
        }
    }

    [Fact]
    public void Encrypted_zip_checks_the_password_and_extracts_with_it()
    {
        var zip = Data("enc.zip");
        Assert.True(ArchiveService.List(zip).IsEncrypted);
        // Passing means no exception is thrown for the right password.
        ArchiveService.VerifyPassword(zip, "secret");
        var ex = Assert.ThrowsAny<Exception>(() => ArchiveService.VerifyPassword(zip, "wrong"));
        Assert.True(ArchiveService.IsPasswordError(ex, true));

        Assert.Empty(Extract(zip, ["a.txt"], "secret"));
        Assert.Equal("top secret\n", Out("a.txt"));
    }

    [Fact]
    public void Encrypted_7z_verifies_the_right_password_and_refuses_a_wrong_one()
    {
        var sevenZip = Data("enc.7z");
        ArchiveService.VerifyPassword(sevenZip, "secret");
        var ex = Assert.ThrowsAny<Exception>(() => ArchiveService.VerifyPassword(sevenZip, "wrong"));
        Assert.True(ArchiveService.IsPasswordError(ex, true));
    }

    [Fact]
    public void Seven_zip_with_encrypted_headers_lists_only_with_the_password()
    {
        // With no password, even listing throws a password error; this is the case the window's
        // Open handler turns into a status hint.
        var ex = Assert.ThrowsAny<Exception>(() => ArchiveService.List(Data("hdr.7z")));
        Assert.True(ArchiveService.IsPasswordError(ex));
        Assert.Equal(["a.txt", "b.txt"], ArchiveService.List(Data("hdr.7z"), "secret").Items.Select(i => i.Key));
    }

    [Fact]
    public void Extract_stops_when_cancelled()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call, so Extract has to throw without extracting;
        // ThrowsAny also accepts subclasses such as TaskCanceledException.
        cts.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => ArchiveService.Extract(Data("enc.zip"), new HashSet<string> { "a.txt" },
            Path.Combine(_dir, "out"), new Recorder(), cts.Token, "secret"));
    }

    [Fact]
    public void Supported_names_and_size_text()
    {
        Assert.True(ArchiveService.IsSupported("data.tar.gz"));
        Assert.True(ArchiveService.IsSupported("PHOTOS.ZIP"));
        // Only the final extension counts, and case is ignored, as PHOTOS.ZIP shows.
        Assert.False(ArchiveService.IsSupported("notes.zip.txt"));

        Assert.Equal("—", ArchiveService.FormatSize(-1));
        // 1023 stays in bytes, 1024 becomes 1 KB with no decimal, 1536/1024 gives 1.5 KB, and
        // 1610612736 is 1.5 × 1024³, so 1.5 GB.
        Assert.Equal("1023 B", ArchiveService.FormatSize(1023));
        Assert.Equal("1 KB", ArchiveService.FormatSize(1024));
        Assert.Equal("1.5 KB", ArchiveService.FormatSize(1536));
        Assert.Equal("1.5 GB", ArchiveService.FormatSize(1610612736));
    }

    [Fact]
    public void Password_and_unsupported_errors_are_found_through_inner_exceptions()
    {
        // Inner exceptions are searched, so a cryptographic error wrapped in an IOException still
        // counts.
        Assert.True(ArchiveService.IsPasswordError(new IOException("read", new CryptographicException("bad key"))));
        Assert.True(ArchiveService.IsPasswordError(new Exception("Wrong password")));
        // CRC and truncation errors count as password errors only when encryptedContext is true,
        // because a wrong key can produce either.
        Assert.True(ArchiveService.IsPasswordError(new IOException("CRC mismatch"), encryptedContext: true));
        Assert.False(ArchiveService.IsPasswordError(new IOException("CRC mismatch")));
        Assert.True(ArchiveService.IsPasswordError(new IncompleteArchiveException("cut short"), encryptedContext: true));
        Assert.False(ArchiveService.IsPasswordError(new IncompleteArchiveException("cut short")));

        // Unsupported entries are found through an inner NotSupportedException or through the
        // message text alone.
        Assert.True(ArchiveService.IsUnsupportedEntry(new IOException("read", new NotSupportedException("PPMd"))));
        Assert.True(ArchiveService.IsUnsupportedEntry(new Exception("Method not supported")));
        Assert.False(ArchiveService.IsUnsupportedEntry(new IOException("disk full")));
    }
}
