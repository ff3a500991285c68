using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

/// <summary>
/// A package manager's run failed; Status is what the resolution reports for it.
/// </summary>
public class PackageManagerException : Exception
{
    public PackageManagerException(string message, DependencyResolverStatus status, Exception innerException = null)
        : base(message, innerException)
    {
        Status = status;
    }

    public DependencyResolverStatus Status { get; }

    public void Log(IExtendedLogger logger) => logger.Error(Message, InnerException, new { Status });
}
