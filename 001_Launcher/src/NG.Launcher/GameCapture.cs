using System.Windows.Media.Imaging;

namespace NG.Launcher;

/// <summary>
/// Знімок вікна гри: зображення, спосіб зйомки й розмір джерела.
/// </summary>
public sealed record GameShot(BitmapSource Image, string Method, int SourceWidth, int SourceHeight);

/// <summary>
/// Code is both the failure code and the exception message.
/// </summary>
public sealed class GameCaptureException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
