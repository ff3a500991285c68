/*
 * Contract for Bower commands, adding install checks and package-info queries to the
 * execution-environment executor.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Bower.CommandExecution;

public interface IBowerCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    /// <summary>
    /// Only this check yields a bare flag instead of a CommandResult.
    /// </summary>
    Task<bool> IsInstalled();
    Task<CommandResult> IsResolverInstalled(string resolver);
    Task<CommandResult> GetPackageInfo(string workingDirectory, string name, string additionalParameters);
}
