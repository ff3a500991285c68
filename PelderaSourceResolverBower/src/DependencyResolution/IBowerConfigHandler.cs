/*
 * Contract that readies Bower configuration for dependency resolution and later restores the
 * original state.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Bower.DependencyResolution;

public interface IBowerConfigHandler
{
    Task PrepareDependencyResolution(string workingDirectory, string configFilePath);
    void RestoreOriginalState(string workingDirectory, string configFilePath);
}
