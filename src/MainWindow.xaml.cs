using System.Windows;
using System.Windows.Input;
using RalraDex.Pages.Titlelink;

namespace RalraDex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void AboutLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            About about = new About();
            about.Owner = this;
            about.ShowDialog();
        }
    }
}
