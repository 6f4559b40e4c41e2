/*
 * Builds the window from its markup and binds it to a new VMMainWindow.
 */
using System.Windows;
using BCG.WPF.ViewModels;

namespace BCG.WPF
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new VMMainWindow();
        }
    }
}
