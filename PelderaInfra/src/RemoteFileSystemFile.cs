using System;
using System.IO;

namespace Peldera.Infra;

/// <summary>
/// A file of a FileSystemClient; disposing it closes its stream.
/// </summary>
public sealed class RemoteFileSystemFile : IRemoteFile, IDisposable
{
    public RemoteFileSystemFile(Stream stream, string relativeFilePath)
    {
        Stream = stream;
        RelativeFilePath = relativeFilePath;
    }

    public Stream Stream { get; }

    public string RelativeFilePath { get; }

    public void Dispose() => Stream.Dispose();
}
