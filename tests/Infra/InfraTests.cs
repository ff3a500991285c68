/*
 * Tests small Infra helpers. FileSystemClient is storage under one root folder, addressed by
 * relative paths or file URLs, and it refuses anything outside that folder. Each of its tests uses
 * a new temporary folder that Dispose removes. The remaining tests cover compression round trips,
 * directory helpers, timed batching, and embedded-resource and attribute lookup. They also cover a
 * few value helpers.
 */
using System.Reflection;
using System.Text;
using Peldera.Infra;

namespace Peldera.Tests.Infra;

public sealed class FileSystemClientTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fs-client-" + Guid.NewGuid());

    public void Dispose() => DirectoryUtils.DeleteIfExists(_folder);

    [Fact]
    public async Task StoresListsCopiesAndFindsFilesByUrl()
    {
        IStorageServiceClient client = new FileSystemClient(_folder);
        await client.PutBufferAsObjectAsync("first", "a/one.txt");
        await client.UploadFileAsync(new MemoryStream(Encoding.UTF8.GetBytes("second")), "a/b/two.txt");
        // Writing to an existing path without overwrite leaves "first" in place, as the read below
        // confirms.
        await client.PutBufferAsObjectAsync("not written", "a/one.txt");

        // Listings are recursive relative paths with forward slashes, with the file directly in
        // "a" listed before the one in "a/b".
        Assert.Equal(new[] { "a/one.txt", "a/b/two.txt" }, await client.GetRecursiveDirectoryListAsync("a"));
        using (var stream = (await client.GetFileStreamAsync("a/one.txt")).Value)
            Assert.Equal("first", await new StreamReader(stream).ReadToEndAsync());

        await client.CopyFileAsync("a/b/two.txt", "c/two.txt");
        // The copy released its source, and an overwrite keeps none of the longer old content.
        new FileStream(Path.Combine(_folder, "a/b/two.txt"), FileMode.Open, FileAccess.Write, FileShare.None).Dispose();
        await client.UploadFileAsync(new MemoryStream("2nd"u8.ToArray()), "a/b/two.txt", overwrite: true);
        // "2nd" is shorter than the old "second", so reading back exactly "2nd" shows the file was
        // truncated rather than partly overwritten.
        Assert.Equal("2nd", File.ReadAllText(Path.Combine(_folder, "a/b/two.txt")));
        // The copy is looked up by its absolute file URI, which maps back to the relative path
        // c/two.txt.
        var found = await client.GetUploadedFileAsync(new Uri(Path.Combine(_folder, "c/two.txt")).AbsoluteUri);
        using (var file = (RemoteFileSystemFile)found.Value)
        {
            Assert.Equal("c/two.txt", file.RelativeFilePath);
            Assert.Equal("second", await new StreamReader(file.Stream).ReadToEndAsync());
        }

        await client.DeleteFileAsync("c/two.txt");
        Assert.False(await client.IsExistsAsync("c/two.txt"));
        // After deletion, GetFileAsync returns an empty result rather than throwing.
        Assert.False((await client.GetFileAsync("c/two.txt")).HasValue);
    }

    [Fact]
    public async Task RefusesPathsOutsideItsFolder()
    {
        var client = new FileSystemClient(_folder);

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.IsExistsAsync("../x.txt"));
        // The sibling folder's name begins with the root folder's name, so the client must compare
        // whole path segments to reject it.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            client.PutBufferAsObjectAsync("x", $"../{Path.GetFileName(_folder)}-other/x.txt"));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.GetUploadedFileAsync("http://host/x.txt"));
    }
}

public class InfraHelperTests
{
    [Fact]
    public void CompressorRoundTripsText()
    {
        var compressed = Compressor.CompressString("some text, some text, some text");

        Assert.Equal("some text, some text, some text",
            Compressor.DecompressString(Convert.ToBase64String(compressed).Replace('+', ' ')));
    }

    [Fact]
    public void DirectoryUtilsCleansAndGivesRelativePaths()
    {
        var root = Path.Combine(Path.GetTempPath(), "dir-utils-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(root, "old"));

        DirectoryUtils.Clean(root);

        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
        // The path and base differ in letter case and use backslashes, yet the result is the
        // remainder with forward slashes.
        Assert.Equal("b/c.txt", DirectoryUtils.GetRelativeFilePath(@"C:\A\b\c.txt", @"c:\a"));
        // /x/a/c.txt is not under /a, even though it contains "/a", so an ArgumentException is
        // expected.
        Assert.Throws<ArgumentException>(() => DirectoryUtils.GetRelativeFilePath("/x/a/c.txt", "/a"));
        DirectoryUtils.DeleteIfExists(root);
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public async Task TimeoutBatchActionBlockFlushesPartialBatchAfterQuietTimeout()
    {
        var batches = new List<int[]>();
        using var block = new TimeoutBatchActionBlock<int>(1, 3, TimeSpan.FromMilliseconds(200), b => { lock (batches) batches.Add(b); });

        foreach (var i in Enumerable.Range(1, 7))
            await block.SendAsync(i);
        // Seven items give two full batches of three; the seventh is flushed once no new item
        // arrives for 200 ms, well within the 1 s wait.
        await Task.Delay(1000);

        lock (batches)
            Assert.Equal(new[] { new[] { 1, 2, 3 }, new[] { 4, 5, 6 }, new[] { 7 } }, batches);
    }

    [Fact]
    public void AssemblyUtilsFindsCallersResourcesAndAttributes()
    {
        // The resource is found by a backslash path, relative to the calling test assembly.
        using var stream = AssemblyUtils.GetEmbeddedResource(@"Infra\resource.txt");

        Assert.Equal("embedded", new StreamReader(stream).ReadToEnd().Trim());
        Assert.Throws<FileNotFoundException>(() => AssemblyUtils.GetEmbeddedResource("missing.txt"));
        Assert.Equal("Peldera.Tests",
            Assert.Single(AssemblyUtils.GetCustomAssemblyAttribute<AssemblyTitleAttribute>()).Title);
    }

    [Fact]
    public void SmallHelpersComputeTheirValues()
    {
        // The implicit conversion to string yields the plain value again.
        string secret = new SecretStoreString("s3cr3t");
        var sample = new TrackingSample("step", TimeSpan.FromSeconds(1), DateTime.UtcNow.AddSeconds(-5));

        Assert.Equal("a b c", HtmlUtils.StripHtmlTags("<p>a <b>b</b> c</p>"));
        Assert.Equal("s3cr3t", secret);
        // The start was 5 s ago and the 1 s duration is not added, so the elapsed time falls
        // between 5000 and 6000 ms.
        Assert.InRange(sample.TimeFromStartMillisecond, 5000, 6000);
        Assert.Equal(Environment.ProcessId, Info.ProcessId);
    }
}
