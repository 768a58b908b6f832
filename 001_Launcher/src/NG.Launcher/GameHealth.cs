/*
 * Declares the seven health states a launched game can report, from loading through running to
 * failure or exit.
 */
namespace NG.Launcher
{
    public enum GameHealth
    {
        Loading,
        LoadingSlow,
        Running,
        Hung,
        NoWindow,
        Crashed,
        Exited,
    }
}
