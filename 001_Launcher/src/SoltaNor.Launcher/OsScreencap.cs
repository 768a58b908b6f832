using System.Windows.Media.Imaging;

namespace SoltaNor.Launcher;

public sealed record GameShot(BitmapSource Image, string Method, int SourceWidth, int SourceHeight);

public sealed class GameCaptureException : Exception {
    public GameCaptureException(string code) : base(code) => Code = code;
    public string Code { get; }
}
