/*
 * Pairs a file's content stream with its path relative to storage.
 */
using System.IO;

namespace Peldera.Infra;

public interface IRemoteFile
{
    Stream Stream { get; }

    string RelativeFilePath { get; }
}
