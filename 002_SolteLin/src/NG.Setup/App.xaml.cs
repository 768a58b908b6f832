using System.Windows;

namespace NG.Setup;

public partial class App : Application
{
}
