using System.Windows;

namespace BCG.WPF
{
    public partial class App : Application
    {
    }
}
