/*
 * Carries the exit code of a game that quit right after starting.
 */
namespace NG.Launcher;

public sealed class GameExitedEarlyException : Exception
{
    public GameExitedEarlyException(int exitCode) : base("game exited right after start") => ExitCode = exitCode;
    public int ExitCode { get; }
}
