/*
 * Lists the modes the application can run in.
 */
namespace BririVex.Infrastructure;

/// <summary>
/// وضع تشغيل التطبيق.
/// </summary>
public enum DeploymentMode
{
    Standalone,
    Server,
    Terminal,
}
