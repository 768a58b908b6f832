/*
 * Sizes windows to the screen's work area and defines attached properties for templates: an
 * inherited icon string, and a HasText flag that Watch keeps current for a PasswordBox.
 */
using System.Windows;
using System.Windows.Controls;

namespace NG.Launcher;

/// <summary>Помічники вікна: масштабування під робочу область екрана і attached-властивості для шаблонів.</summary>
public static class Ui
{
    public static void FitToScreen(Window w, double designW, double designH, double maxScale)
    {
        var wa = SystemParameters.WorkArea;
        // The scale is the smallest of maxScale, 60% of the work-area width per design width, and
        // 70% of its height per design height. A 1920x1040 area with a 1000x600 design and
        // maxScale 1.5 gives k = 1.152 and a 1152x691 window.
        double k = Math.Min(maxScale, Math.Min(wa.Width * 0.6 / designW, wa.Height * 0.7 / designH));
        w.Width = Math.Round(designW * k);
        w.Height = Math.Round(designH * k);
    }

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(Ui), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.Inherits));
    public static string GetIcon(DependencyObject d) => (string)d.GetValue(IconProperty);
    public static void SetIcon(DependencyObject d, string v) => d.SetValue(IconProperty, v);

    public static readonly DependencyProperty HasTextProperty =
        DependencyProperty.RegisterAttached("HasText", typeof(bool), typeof(Ui), new PropertyMetadata(false));
    public static bool GetHasText(DependencyObject d) => (bool)d.GetValue(HasTextProperty);
    public static void SetHasText(DependencyObject d, bool v) => d.SetValue(HasTextProperty, v);

    // PasswordBox не підтримує прив'язку Password: HasText оновлюється з події PasswordChanged.
    public static readonly DependencyProperty WatchProperty =
        DependencyProperty.RegisterAttached("Watch", typeof(bool), typeof(Ui), new PropertyMetadata(false, (d, e) =>
        {
            // Only a PasswordBox given a true value gets the handler; other elements and false
            // values are ignored.
            if (d is PasswordBox pb && (bool)e.NewValue)
                pb.PasswordChanged += (_, _) => SetHasText(pb, pb.Password.Length > 0);
        }));
    public static bool GetWatch(DependencyObject d) => (bool)d.GetValue(WatchProperty);
    public static void SetWatch(DependencyObject d, bool v) => d.SetValue(WatchProperty, v);
}
