/*
 * Gzips strings or streams into byte arrays and turns Base64 gzip text back into a UTF-8 string.
 * Compression returns raw bytes, so a caller must Base64-encode them before DecompressString can
 * read them back.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Peldera.Infra;

public sealed class Compressor
{
    public static byte[] CompressString(string content)
    {
        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(content));
        return CompressStream(ms);
    }

    public static byte[] CompressStream(Stream content)
    {
        return Compress(content);
    }

    public static string DecompressString(string base64String) // Decompress Base64
    {
        // Form decoding turns a Base64 '+' into a space; putting it back lets such request bodies
        // decode.
        base64String = base64String.Replace(' ', '+'); // For HttpRequest Body
        using var ms = new MemoryStream(System.Convert.FromBase64String(base64String));
        using var resultStream = new MemoryStream();
        using (var decompressionStream = new GZipStream(ms, CompressionMode.Decompress))
        {
            CopyToStream(decompressionStream, resultStream);
        }

        var resultBytes = resultStream.ToArray();

        return Encoding.UTF8.GetString(resultBytes);
    }

    private static byte[] Compress(Stream content)
    {
        using var compressedStream = new MemoryStream();
        // The gzip stream must be disposed before ToArray so that its final block and footer reach
        // the buffer.
        using (var compressionStream = new GZipStream(compressedStream, CompressionMode.Compress))
        {
            CopyToStream(content, compressionStream);
        }

        return compressedStream.ToArray();
    }

    private static void CopyToStream(Stream src, Stream dest)
    {
        var buffer = new byte[4096];
        int n;
        // Copies in 4096-byte chunks until Read returns 0 at the end of the stream.
        while ((n = src.Read(buffer, 0, buffer.Length)) != 0)
            dest.Write(buffer, 0, n);
    }
}
