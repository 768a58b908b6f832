using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace NG.Launcher;

/// <summary>Заставка від запуску до появи вікна гри: згасає сама, щойно вікно гри є, гра
/// закрилась або минув час очікування.</summary>
public partial class SplashWindow : Window
{
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DateTime _until;
    private bool _fading;

    /// <summary>AA: процес гри відомий.</summary>
    public SplashWindow(Process game) : this(() => game, TimeSpan.FromMinutes(2), own: false) { }

    /// <summary>RP: процес шукається (Steam/Epic стартують гру самі).</summary>
    public SplashWindow(Func<Process?> find, TimeSpan maxWait) : this(find, maxWait, own: true) { }

    private SplashWindow(Func<Process?> find, TimeSpan maxWait, bool own)
    {
        InitializeComponent();
        _until = DateTime.UtcNow + maxWait;
        _poll.Tick += (_, _) =>
        {
            var p = find();
            bool done = DateTime.UtcNow >= _until || (p is not null && (GameProcess.HasExited(p) || GameProcess.MainWindow(p) != 0));
            if (own) p?.Dispose();
            if (done) FadeOut();
        };
        Loaded += (_, _) => _poll.Start();
        Closed += (_, _) => _poll.Stop();
    }

    public void FadeOut()
    {
        if (_fading) return;
        _fading = true;
        _poll.Stop();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }
}
