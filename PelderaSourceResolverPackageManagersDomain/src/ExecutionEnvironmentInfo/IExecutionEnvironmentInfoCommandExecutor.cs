namespace Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

/// <summary>
/// A command executor of a package manager, which runs its tool in the scan's execution environment.
/// </summary>
public interface IExecutionEnvironmentInfoCommandExecutor
{
}
