using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NG.Launcher;

/// <summary>Чернетка допису до звернення та її скріни (живе між оновленнями списку).</summary>
public sealed class ReplyState : INotifyPropertyChanged
{
    string _draft = "";
    public string Draft { get => _draft; set { _draft = value; PropertyChanged?.Invoke(this, new(nameof(Draft))); } }
    public AttachmentSet Files { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Скрін, готовий до надсилання: JPEG і мініатюра.</summary>
public sealed record Attachment(string Name, byte[] Jpeg, ImageSource Thumb);

public sealed class AttachmentSet : ObservableCollection<Attachment>;

/// <summary>Вибрані чи вставлені зображення → JPEG: не більше 10 на повідомлення, кожен у межах сервера.</summary>
public static class AttachmentPrep
{
    public const int MaxFiles = 10;
    const long MaxSource = 30L << 20;   // sup_att_big
    const int MaxJpeg = 8 << 20;        // сервер: file_too_large понад 8 МБ
    static readonly string[] Exts = [".png", ".jpg", ".jpeg", ".webp", ".bmp"];

    public static string DialogFilter => Loc.T("att_filter") + "|" + string.Join(";", Exts.Select(e => "*" + e));

    /// <summary>Додає файли до set; текст першої помилки (для AttachError) або null.</summary>
    public static string? AddFiles(AttachmentSet set, IEnumerable<string> paths)
    {
        foreach (var p in paths)
        {
            var name = Path.GetFileName(p);
            if (!Exts.Contains(Path.GetExtension(p).ToLowerInvariant())) return Loc.T("sup_att_only_images");
            BitmapSource img;
            try
            {
                if (new FileInfo(p).Length > MaxSource) return Loc.F("sup_att_big", name);
                using var fs = File.OpenRead(p);
                img = BitmapFrame.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch (Exception ex) { Log.Write($"скрін {name}: {ex.GetType().Name}"); return Loc.F("sup_att_bad", name); }
            if (AddImage(set, img, name) is { } err) return err;
        }
        return null;
    }

    /// <summary>Зображення з буфера обміну (null — там його немає) або з файлу.</summary>
    public static string? AddImage(AttachmentSet set, BitmapSource? img, string? name = null)
    {
        if (img == null) return Loc.T("sup_att_clip_bad");
        if (set.Count >= MaxFiles) return Loc.F("sup_att_too_many", MaxFiles);
        var k = Math.Min(1, 160.0 / Math.Max(img.PixelWidth, img.PixelHeight));
        var thumb = new TransformedBitmap(img, new ScaleTransform(k, k));
        thumb.Freeze();
        set.Add(new Attachment(name ?? Loc.F("att_paste_name", set.Count + 1), Jpeg(img), thumb));
        return null;
    }

    // сходинки якості й масштабу, доки JPEG не влізе в ліміт сервера
    static byte[] Jpeg(BitmapSource img)
    {
        byte[] data = [];
        foreach (var (q, k) in new[] { (90, 1.0), (80, 1.0), (75, 0.75), (70, 0.5) })
        {
            var enc = new JpegBitmapEncoder { QualityLevel = q };
            enc.Frames.Add(BitmapFrame.Create(k < 1 ? new TransformedBitmap(img, new ScaleTransform(k, k)) : img));
            using var ms = new MemoryStream();
            enc.Save(ms);
            if ((data = ms.ToArray()).Length <= MaxJpeg) break;
        }
        return data;
    }
}
