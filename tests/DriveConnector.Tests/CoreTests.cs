/*
 * Unit tests for the core helpers that run without any server: path-to-key mapping, config file
 * round trips and migration, conflict file names, placeholder identity blobs, and endpoint and
 * account-server checks. ConfigStoreTests and ConflictNamesTests work in temporary folders they
 * delete afterwards. The other tests are plain calls on fixed inputs.
 */
using System.Text;
using System.Text.Json;
using DriveConnector.Core;

namespace DriveConnector.Tests;

public sealed class PathMapperTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "mibevik-root");

    [Fact]
    public void ToRelative_MapsOnlyPathsInsideTheRoot()
    {
        // The root is given with a trailing separator, which the mapper drops. SyncRoot then
        // equals Root, and the root itself maps to the empty relative path.
        var mapper = new PathMapper(Root + Path.DirectorySeparatorChar, "");

        Assert.Equal(Root, mapper.SyncRoot);
        Assert.Equal("", mapper.ToRelative(Root));
        Assert.Equal(Path.Combine("a", "b.txt"), mapper.ToRelative(Path.Combine(Root, "a", "b.txt")));
        // A sibling sharing the root's name as a prefix, and a path outside, are not inside.
        Assert.Equal("", mapper.ToRelative(Root + "2" + Path.DirectorySeparatorChar + "x.txt"));
        // The temp folder is the root's parent, so it lies outside the root and also maps to
        // empty.
        Assert.Equal("", mapper.ToRelative(Path.GetTempPath()));
    }

    [Fact]
    public void ToS3Key_AppliesThePrefixAndFolderSlash()
    {
        var plain = new PathMapper(Root, "");
        // Keys always use forward slashes, whatever separator the input uses, and an absolute path
        // under the root is made relative first. A folder key ends in a slash, while the root's
        // own prefix is empty.
        Assert.Equal("a/b.txt", plain.ToS3Key(@"a\b.txt", isDirectory: false));
        Assert.Equal("a/b/", plain.ToS3Key(Path.Combine(Root, "a", "b"), isDirectory: true));
        Assert.Equal("", plain.ToS3Prefix(Root));

        // Backslashes around the prefix are trimmed and one forward slash is appended, so \docs\
        // becomes docs/. A file a\b.txt then maps to docs/a/b.txt, and the empty folder prefix
        // maps to docs/.
        var prefixed = new PathMapper(Root, @"\docs\");
        Assert.Equal("docs/", prefixed.Prefix);
        Assert.Equal("docs/a/b.txt", prefixed.ToS3Key(@"a\b.txt", isDirectory: false));
        Assert.Equal("docs/a/", prefixed.ToS3Prefix("a"));
        Assert.Equal("docs/", prefixed.ToS3Prefix(""));
        // As a file key, the empty path drops the trailing slash and gives docs, not docs/.
        Assert.Equal("docs", prefixed.ToS3Key("", isDirectory: false));
    }

    [Fact]
    public void FileNameFromKey_StripsThePrefixCaseSensitively()
    {
        // A prefix given without a slash, as here, behaves like docs/.
        var mapper = new PathMapper(Root, "docs");

        Assert.Equal("b.txt", mapper.FileNameFromKey("docs/a/b.txt"));
        // A folder key yields its last segment without the slash, and the bare prefix yields the
        // empty string.
        Assert.Equal("a", mapper.FileNameFromKey("docs/a/"));
        Assert.Equal("", mapper.FileNameFromKey("docs/"));
        // Stripping is case-sensitive, so Docs/ is not taken as the prefix and comes back as its
        // own segment name.
        Assert.Equal("Docs", mapper.FileNameFromKey("Docs/"));
    }

    [Fact]
    public void HasSelfNesting_FindsTheSameFolderTwiceInARow()
    {
        // Either separator counts, and case is ignored: photos\Photos is one folder twice in a
        // row. A repeat that is not adjacent does not count, and null gives false.
        Assert.True(PathMapper.HasSelfNesting(@"photos\Photos\x.jpg"));
        Assert.True(PathMapper.HasSelfNesting("a/b/b"));
        Assert.False(PathMapper.HasSelfNesting(@"a\b\a"));
        Assert.False(PathMapper.HasSelfNesting(null));
    }

    [Fact]
    public void DefaultSyncRoot_SanitisesTheNameAndReplacesTheLegacyRoot()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The default root lies under the user's profile, with the slash in the name replaced by
        // an underscore, so a/b becomes a_b; a blank name becomes Connection.
        var expected = Path.Combine(home, "MibeVik", "Drives", "a_b");

        Assert.Equal("Connection", PathMapper.SanitizeName("  "));
        Assert.Equal(expected, PathMapper.DefaultSyncRoot(new S3ConnectionConfig { Name = "a/b" }));
        // A saved root under the old S3Drives folder is treated as unset and replaced by the
        // default. Any other saved root is kept as it is.
        Assert.Equal(expected, PathMapper.DefaultSyncRoot(new S3ConnectionConfig { Name = "a/b", LocalRootPath = @"C:\Users\me\S3Drives\a" }));
        Assert.Equal("/data/drive", PathMapper.DefaultSyncRoot(new S3ConnectionConfig { Name = "a/b", LocalRootPath = "/data/drive" }));
    }
}

public sealed class ConfigStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own Guid folder, and Dispose
    /// deletes only that test's files.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "mibevik-" + Guid.NewGuid().ToString("N"), "app.json");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path)!, recursive: true);

    [Fact]
    public void SaveThenLoad_RoundTripsInCamelCase()
    {
        var store = new ConfigStore(_path);
        var connection = new S3ConnectionConfig
        {
            Name = "Photos", Bucket = "photos", Endpoint = "https://s3.drives.example", DriveLetter = 'P',
            PollIntervalSeconds = 45, Connected = true, Paused = true, Prefix = "docs/",
        };
        // StartWithWindows is set to false because a file holding null loads it as true. Only a
        // false that survives the round trip proves it was saved.
        store.Save(new AppConfig { StartWithWindows = false, Connections = { connection } });

        var json = File.ReadAllText(_path);
        Assert.Contains("\"startWithWindows\": false", json);
        // The drive letter is written as a one-character string, not a number.
        Assert.Contains("\"driveLetter\": \"P\"", json);
        // Null values are left out of the file.
        Assert.DoesNotContain("localRootPath", json);

        var loaded = store.Load();
        Assert.False(loaded.StartWithWindows);
        var back = Assert.Single(loaded.Connections);
        Assert.Equal(connection.Id, back.Id);
        Assert.Equal(('P', 45, "docs/"), (back.DriveLetter, back.PollIntervalSeconds, back.Prefix));
        Assert.True(back.Connected && back.Paused);
    }

    [Fact]
    public void Load_MigratesOldPollIntervals()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The values 60, 0 and -3 all load as 20, and 45 is kept. The entry with no interval gets
        // DefaultPollSeconds, and results come back in file order.
        File.WriteAllText(_path, """
            {"connections": [{"pollIntervalSeconds": 60}, {"pollIntervalSeconds": 0}, {"pollIntervalSeconds": -3}, {"pollIntervalSeconds": 45}, {}]}
            """);

        var intervals = new ConfigStore(_path).Load().Connections.Select(c => c.PollIntervalSeconds);

        Assert.Equal([20, 20, 20, 45, AppConstants.DefaultPollSeconds], intervals);
    }

    [Fact]
    public void Load_NullFileGivesDefaultsAndMalformedThrows()
    {
        var store = new ConfigStore(_path);
        // With no file, Load returns defaults rather than throwing. A file holding the JSON
        // literal null gives the same defaults, but a cut-off object throws a JsonException or
        // subtype.
        Assert.Empty(store.Load().Connections);

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, "null");
        var config = store.Load();
        Assert.True(config.StartWithWindows);
        Assert.Empty(config.Connections);

        File.WriteAllText(_path, "{");
        Assert.ThrowsAny<JsonException>(() => store.Load());
    }
}

public sealed class ConflictNamesTests
{
    [Fact]
    public void MakeConflictPath_SkipsTakenNames()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var original = Path.Combine(dir, "report.txt");
            // The conflict name puts (S3 conflict) before the extension. When that name is taken,
            // a counter starting at 2 is added, and a folder with the name counts as taken like a
            // file, so 3 is the first free one here.
            Assert.Equal(Path.Combine(dir, "report (S3 conflict).txt"), ConflictNames.MakeConflictPath(original));

            File.WriteAllText(Path.Combine(dir, "report (S3 conflict).txt"), "");
            Directory.CreateDirectory(Path.Combine(dir, "report (S3 conflict 2).txt"));
            Assert.Equal(Path.Combine(dir, "report (S3 conflict 3).txt"), ConflictNames.MakeConflictPath(original));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}

public sealed class PlaceholderIdentityTests
{
    [Fact]
    public void ToBytesThenTryParse_RoundTrips()
    {
        var identity = new PlaceholderIdentity
        {
            Key = "docs/a.txt", ETag = "\"abc\"", LastModified = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), Size = 42,
        };

        // Key, ETag, time and size must survive ToBytes and TryParse unchanged, and IsDirectory
        // reads back false when it was never set.
        var back = PlaceholderIdentity.TryParse(identity.ToBytes());

        Assert.NotNull(back);
        Assert.Equal((identity.Key, identity.ETag, identity.LastModified, identity.Size, false),
            (back.Key, back.ETag, back.LastModified, back.Size, back.IsDirectory));
    }

    [Fact]
    public void TryParse_BadOrEmptyDataGivesNull()
    {
        // Malformed JSON, an empty span and a zero pointer all give null instead of throwing; the
        // pointer overload is even given a length of 10.
        Assert.Null(PlaceholderIdentity.TryParse(Encoding.UTF8.GetBytes("{not json")));
        Assert.Null(PlaceholderIdentity.TryParse(ReadOnlySpan<byte>.Empty));
        Assert.Null(PlaceholderIdentity.TryParse(nint.Zero, 10));
    }

    [Fact]
    public void ToBytes_CutsALongETagAndRefusesALongKey()
    {
        var identity = new PlaceholderIdentity { Key = "k", ETag = new string('e', 5000) };

        // The 5000-character ETag is cut to 32 on the object itself, so the blob fits
        // IdentityMaxBytes. A key that long is not shortened, and ToBytes throws instead.
        var bytes = identity.ToBytes();

        Assert.True(bytes.Length <= AppConstants.IdentityMaxBytes);
        Assert.Equal(32, identity.ETag!.Length);
        Assert.Throws<InvalidOperationException>(() => new PlaceholderIdentity { Key = new string('k', 5000) }.ToBytes());
    }
}

public sealed class AppConstantsTests
{
    [Theory]
    [InlineData("https://s3.drives.example", true)]
    [InlineData(" https://S3.Drives.Example/ ", true)]
    [InlineData("http://s3.drives.example", false)]
    [InlineData("https://eu.s3.drives.example", false)]
    [InlineData("s3.drives.example", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void IsMibeVikEndpoint_AcceptsOnlyTheHttpsHost(string? endpoint, bool expected)
    {
        // Only https with exactly this host passes. Case, surrounding spaces and a trailing slash
        // are tolerated, while http, a subdomain, a missing scheme, empty and null all fail.
        Assert.Equal(expected, AppConstants.IsMibeVikEndpoint(endpoint));
    }

    [Fact]
    public void ApiBaseUrlFor_GivesTheTestServerOnlyToTheTestAccount()
    {
        // Any other address, and null, get the production URL.
        Assert.True(AppConstants.IsTestAccount(" QA.Tester@mail.example "));
        Assert.Equal(AppConstants.TestApiBaseUrl, AppConstants.ApiBaseUrlFor(" QA.Tester@mail.example "));
        Assert.Equal(AppConstants.ProductionApiBaseUrl, AppConstants.ApiBaseUrlFor("someone@mail.example"));
        Assert.Equal(AppConstants.ProductionApiBaseUrl, AppConstants.ApiBaseUrlFor(null));
    }
}
