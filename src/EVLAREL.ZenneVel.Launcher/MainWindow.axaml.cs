/*
 * Code-behind of the main window; it only loads the window's markup.
 */
using Avalonia.Controls;

namespace EVLAREL.ZenneVel.Launcher
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
