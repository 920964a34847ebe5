/*
 * Lists the modes the application can run in.
 */
namespace BririVex.Infrastructure;

/// <summary>
/// The mode the application runs in.
/// </summary>
public enum DeploymentMode
{
    Standalone,
    Server,
    Terminal,
}
