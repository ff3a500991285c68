/*
 * Exercises a folder-backed IStorageServiceClient and a few Peldera.Infra helpers on one text. The
 * text is written, uploaded in upper case, listed, read back as a file and as a stream, copied,
 * fetched again by a file URI, deleted, and then probed with a path that leaves the folder. After
 * that it is compressed and restored, turned into a path relative to the folder and stripped of
 * tags. Last, the numbers 1 to 7 are fed to a batching block.
 */
using System.Text;
using Peldera.Infra;

namespace Peldera.Example;

/// <summary>
/// infra &lt;folder&gt; &lt;text&gt;: the folder-backed storage client and the small helpers of Peldera.Infra.
/// </summary>
public static class InfraJob
{
    public static async Task RunAsync(string[] args)
    {
        var folder = Path.GetFullPath(args[0]);
        // Without a second argument the text is a small HTML fragment, so the tag stripping at the
        // end has something to remove.
        var text = args.Length > 1 ? args[1] : "<p>Hello <b>world</b></p>";

        IStorageServiceClient client = new FileSystemClient(folder);
        await client.PutBufferAsObjectAsync(text, "notes/text.txt", true);
        await client.UploadFileAsync(new MemoryStream(Encoding.UTF8.GetBytes(text.ToUpperInvariant())), "notes/deep/upper.txt", true);
        Console.WriteLine($"listed: {string.Join(", ", await client.GetRecursiveDirectoryListAsync("notes"))}");

        using (var file = (RemoteFileSystemFile)(await client.GetFileAsync("notes/text.txt")).Value)
            Console.WriteLine($"file {file.RelativeFilePath}: {await new StreamReader(file.Stream).ReadToEndAsync()}");
        await using (var stream = (await client.GetFileStreamAsync("notes/deep/upper.txt")).Value)
            Console.WriteLine($"stream: {await new StreamReader(stream).ReadToEndAsync()}");

        await client.CopyFileAsync("notes/text.txt", "copies/text.txt", true);
        var url = new Uri(Path.Combine(folder, "copies/text.txt")).AbsoluteUri;
        using (var copy = (RemoteFileSystemFile)(await client.GetUploadedFileAsync(url)).Value)
            Console.WriteLine($"by url {url}: {copy.RelativeFilePath} exists={await client.IsExistsAsync(copy.RelativeFilePath)}");
        await client.DeleteFileAsync("copies/text.txt");
        Console.WriteLine($"after delete exists={await client.IsExistsAsync("copies/text.txt")}");
        try
        {
            // A path that climbs out of the folder is expected to be refused with
            // ArgumentOutOfRangeException, which is caught and printed.
            await client.IsExistsAsync("../outside.txt");
        }
        catch (ArgumentOutOfRangeException e)
        {
            Console.WriteLine($"refused: {e.Message}");
        }

        var compressed = Compressor.CompressString(text);
        // DecompressString takes Base64 text, so the compressed bytes are encoded before the round
        // trip.
        Console.WriteLine($"gzip {compressed.Length} bytes, back: {Compressor.DecompressString(Convert.ToBase64String(compressed))}");
        Console.WriteLine($"relative: {DirectoryUtils.GetRelativeFilePath(Path.Combine(folder, "notes", "text.txt"), folder)}");
        Console.WriteLine($"stripped: {HtmlUtils.StripHtmlTags(text)}");

        using (var block = new TimeoutBatchActionBlock<int>(1, 3, TimeSpan.FromMilliseconds(300),
                   batch => Console.WriteLine($"batch: {string.Join(",", batch)}")))
        {
            foreach (var item in Enumerable.Range(1, 7))
                await block.SendAsync(item);
            // Waits 600 ms, twice the 300 ms given to the block, before the using statement
            // disposes it.
            await Task.Delay(600);
        }
    }
}
