/*
 * Declares how sbt is run: checking whether it is installed for a project folder, and running a
 * command in a folder with extra parameters, which returns text.
 */
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Sbt.Services;

public interface ISbtCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsInstalled(string projectDir);
    Task<string> ExecuteCommand(string dirPath, string sbtCommand, string additionalParameters);
}
