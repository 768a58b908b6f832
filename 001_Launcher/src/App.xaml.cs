using System.Windows;

namespace NG.Launcher;

public partial class App : Application
{
}
