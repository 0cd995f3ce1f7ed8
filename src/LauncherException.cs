/*
 * Launcher error with a user-facing message, optional cause and support flag.
 */
namespace RPLauncher;

public sealed class LauncherException(string message, Exception? innerException = null, bool requiresSupport = false) : Exception(message, innerException)
{
	public bool RequiresSupport { get; } = requiresSupport;
}
