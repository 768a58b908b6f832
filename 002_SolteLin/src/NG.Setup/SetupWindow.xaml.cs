using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using App.Launcher;
using Microsoft.Win32;
using NG.Launcher;

namespace NG.Setup;

public partial class SetupWindow : Window
{
    static SetupText T => SetupText.Instance;
    string _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NG");
    Shared.ArchiveEntry? _archive; // архів гри з маніфесту каналу; null — маніфест недоступний

    public SetupWindow()
    {
        InitializeComponent();
        WindowHelper.FitToScreen(this, 820, 520, 1.25);
        FolderBox.Text = _dir;
        T.PropertyChanged += (_, _) => RefreshDisk();
        RefreshDisk();
        Loaded += async (_, _) => { _archive = (await Api.GetManifestAsync())?.Archive; RefreshDisk(); };
    }

    void Lang_Click(object sender, RoutedEventArgs e) => T.SetLanguage((string)((FrameworkElement)sender).Tag);

    void Change_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = T["choose"], InitialDirectory = _dir };
        if (d.ShowDialog(this) != true) return;
        FolderBox.Text = _dir = d.FolderName;
        RefreshDisk();
    }

    static string Gb(long bytes) => (bytes / (double)(1L << 30)).ToString("0.#");
    static void Line(TextBlock t, string? text) { t.Text = text; t.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible; }

    // під час установки архів і гра лежать поруч: потрібно розмір архіву + розпакований розмір
    void RefreshDisk()
    {
        var root = Path.GetPathRoot(_dir)!;
        var a = _archive;
        long? free = null; // мережева тека (\\server\share): DriveInfo її не бере, вільне місце невідоме
        try { free = new DriveInfo(root).AvailableFreeSpace; } catch (ArgumentException) { }
        long need = a is null ? 0 : a.Size + a.UnpackedSize;
        Line(DiskFree, free is null ? null : string.Format(T["disk_free"], root.TrimEnd('\\'), Gb(free.Value)));
        Line(DiskNeed, a is null ? null : string.Format(T["disk_need"], Gb(a.Size), Gb(a.UnpackedSize), Gb(need)));
        Line(DiskLow, need > free ? string.Format(T["disk_low"], Gb(need - free.Value)) : null);
    }

    async void Install_Click(object sender, RoutedEventArgs e)
    {
        var dir = _dir;
        var exe = Path.Combine(dir, Installation.ExeName);
        InstallPage.IsEnabled = false;
        Status.Text = T["installing"];
        try
        {
            var bytes = await Task.Run(() => LauncherFiles.Copy(AppContext.BaseDirectory, dir));
            Installation.Register(dir, typeof(Installation).Assembly.GetName().Version!.ToString(3), bytes / 1024);
            if (DesktopBox.IsChecked == true) Installation.CreateShortcut(Installation.DesktopLink, exe, Installation.ShortcutName);
            if (StartMenuBox.IsChecked == true) Installation.CreateShortcut(Installation.StartMenuLink, exe, Installation.ShortcutName);
            // гра, що вже стоїть на ПК, — у ng_install.json нового лаунчера
            if (await Task.Run(() => GameLocation.Find(null)) is { Certain: true } game) GameLocation.Remember(game.Dir, dir);
            Status.Text = T["acl"];
            await Task.Run(() => Installation.SecureInstallDir(dir, Log.Write));
            InstallPage.Visibility = Visibility.Collapsed;
            DonePage.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Status.Text = string.Format(T["error"], ex.Message);
            InstallPage.IsEnabled = true;
        }
    }

    void Launch_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(Path.Combine(_dir, Installation.ExeName)) { WorkingDirectory = _dir });
        Close();
    }

    void Finish_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>Лаунчер — один файл MiteTo.exe (self-contained single-file збірка), що лежить поруч із setup; решта теки не береться.</summary>
public static class LauncherFiles
{
    /// <returns>Скільки байтів скопійовано.</returns>
    public static long Copy(string from, string to)
    {
        var src = Path.Combine(from, Installation.ExeName);
        Directory.CreateDirectory(to);
        File.Copy(src, Path.Combine(to, Installation.ExeName), true);
        return new FileInfo(src).Length;
    }
}
