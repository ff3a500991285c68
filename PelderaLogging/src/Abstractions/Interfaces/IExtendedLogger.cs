namespace Peldera.Logging.Abstractions.Interfaces;

/// <summary>
/// Writes a message at one level, with an optional exception and an object of extra data.
/// </summary>
public interface IExtendedLogger
{
    void Debug(string message, Exception? exception = null, object? data = null);

    void Info(string message, Exception? exception = null, object? data = null);

    void Warning(string message, Exception? exception = null, object? data = null);

    void Error(string message, Exception? exception = null, object? data = null);
}
