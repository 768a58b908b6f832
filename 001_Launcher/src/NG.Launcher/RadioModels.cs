/*
 * Declares four radio states: stopped, connecting, playing and offline.
 */
namespace NG.Launcher
{
    public enum RadioState
    {
        Stopped,
        Connecting,
        Playing,
        Offline
    }
}
