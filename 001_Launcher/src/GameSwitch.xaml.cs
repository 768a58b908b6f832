using System.Windows;
using System.Windows.Controls;

namespace NG.Launcher;

/// <summary>
/// Перемикач між АА і RP: поточна гра вимкнена, інша передається
/// головному вікну через <c>SelectGame</c>.
/// </summary>
public partial class GameSwitch : UserControl
{
    public GameSwitch()
    {
        InitializeComponent();
        Loaded += (_, _) => Apply();
    }

    public string Game { get; set; } = "aa";
    private void Apply()
    {
        ItemAa.IsEnabled = Game != "aa";
        ItemRp.IsEnabled = Game != "rp";
    }

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow w)
            w.SelectGame(ReferenceEquals(sender, ItemRp) ? "rp" : "aa");
    }
}
