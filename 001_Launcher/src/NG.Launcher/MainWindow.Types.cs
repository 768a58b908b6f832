/*
 * Supplies display helpers and small value types for the launcher window, and runs its main button
 * according to the current game state. MessageRow derives a brush, a margin, an image list and
 * visibilities from m's FromStaff, Text and Images. RunMainAction reads _state, _plan and _watch,
 * then calls the install, check, play or kill routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace NG.Launcher
{
    public partial class MainWindow : Window
    {
        public sealed partial class MessageRow
        {
            public Brush TitleFg => m.FromStaff
                ? (Brush)Application.Current.FindResource("Accent")
                : (Brush)Application.Current.FindResource("Muted");
            /// <summary>
            /// Staff rows are inset 36 on the right and other rows 36 on the left, so the two sides
            /// sit apart; both keep a 6 bottom gap.
            /// </summary>
            public Thickness Indent => m.FromStaff
                ? new Thickness(0, 0, 36, 6)
                : new Thickness(36, 0, 0, 6);
            public Visibility TextVisibility => string.IsNullOrEmpty(m.Text)
                ? Visibility.Collapsed : Visibility.Visible;

            public List<SupportImage> Images =>
                (m.Images ?? new List<SupportImage>())
                .Where(i => i.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                         && i.Thumb.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                .ToList();
            public Visibility ImagesVisibility => Images.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// ToString returns Name, so a list that shows the item displays the name while Code stays
        /// the value.
        /// </summary>
        private record LangItem(string Code, string Name)
        {
            public override string ToString() => Name;
        }

        public record NewsView(string Title, string Text, string Url, System.Windows.Media.ImageSource ImageSource);

        private record ModeItem(string Code, string Name)
        {
            public override string ToString() => Name;
        }

        private record ResItem(string Key, string Name)
        {
            public override string ToString() => Name;
        }

        private sealed class UploadFailed : Exception
        {
            public UploadFailed(string code) : base(code) { }
        }

        private enum GameState { Checking, NeedInstall, NeedUpdate, Busy, Ready, Running, Offline, Retry }
        private enum ServerGate { Unknown, Off, Gate, Closed, Open }

        private async void RunMainAction()
        {
            switch (_state)
            {
                case GameState.NeedInstall:
                case GameState.NeedUpdate:
                    // A full-pak plan needs its own confirmation; an install then needs a second
                    // one, and declining either leaves the state unchanged.
                    if (_plan != null && _plan.FullPak && !ConfirmFullDownload())
                        return;
                    if (_state == GameState.NeedInstall && !await ConfirmInstallAsync())
                        return;
                    await ApplyUpdateAsync();
                    break;
                case GameState.Offline:
                    await CheckGameAsync(false);
                    break;
                case GameState.Retry:
                    Log.Write("перевірка гри: «Повторити перевірку» натиснуто гравцем");
                    // Any running check is cancelled before restarting, and errors from Cancel are
                    // ignored. Clearing _gameDirResolved makes the next check resolve the game
                    // folder again.
                    try { _cts?.Cancel(); } catch { }
                    _gameDirResolved = false;
                    await CheckGameAsync(false);
                    break;
                case GameState.Ready:
                    await PlayReadyAsync();
                    break;
                case GameState.Running:
                    // While running, the button acts only when the watcher reports Stuck; Checking
                    // and Busy have no case and do nothing.
                    if (_watch != null && _watch.Stuck)
                        await KillGameAsync();
                    break;
            }
        }

    }
}
