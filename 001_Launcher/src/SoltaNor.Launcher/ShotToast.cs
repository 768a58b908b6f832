using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace SoltaNor.Launcher;

/// <summary>A small topmost toast that never takes focus from the game: in the top-right corner of the
/// game's client area (physical pixels), or of the primary screen when there is no anchor. Gone after 3 s.</summary>
internal sealed class ShotToast : Window
{
    private static ShotToast? _current;

    [DllImport("user32.dll")] private static extern int GetWindowLongW(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLongW(nint hwnd, int index, int value);

    public static void Show(string title, string? sub, bool ok, GameCapture.RECT? anchor)
    {
        _current?.Close();
        var t = _current = new ShotToast(title, sub, ok);
        t.SourceInitialized += (_, _) =>
        {   // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT: no focus, no taskbar, clicks go through
            var h = new WindowInteropHelper(t).Handle;
            SetWindowLongW(h, -20, GetWindowLongW(h, -20) | 0x08000000 | 0x80 | 0x20);
        };
        t.Loaded += (_, _) => t.Place(anchor);
        t.Show();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) => { timer.Stop(); if (_current != t) return; t.Close(); _current = null; }; // a newer toast closed it
        timer.Start();
    }

    private ShotToast(string title, string? sub, bool ok)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        Focusable = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Left = Top = -10000; // placed on Loaded, when its size is known

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(sub))
        {
            var s = new TextBlock { Text = sub, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
            s.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            text.Children.Add(s);
        }
        var icon = new TextBlock
        {
            Text = ok ? "\uE73E" : "\uE783", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16,
            Margin = new Thickness(0, 2, 10, 0),
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Accent" : "Danger");
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        var card = new Border
        {
            Child = row, MaxWidth = 360, Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1), Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x12, 0x14, 0x17)),
        };
        card.SetResourceReference(Border.BorderBrushProperty, ok ? "Accent" : "Danger");
        Content = card;
    }

    private void Place(GameCapture.RECT? anchor)
    {
        const double margin = 16;
        var k = VisualTreeHelper.GetDpi(this); // physical pixels → WPF units
        Rect area = anchor is { } a
            ? new Rect(a.Left / k.DpiScaleX, a.Top / k.DpiScaleY, (a.Right - a.Left) / k.DpiScaleX, (a.Bottom - a.Top) / k.DpiScaleY)
            : SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - margin;
        Top = area.Top + margin;
    }
}
