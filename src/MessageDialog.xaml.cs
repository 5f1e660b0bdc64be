/*
 * Lets the user confirm or cancel: the OK and Cancel handlers store true or false in DialogResult
 * before closing the window, so callers read the choice afterwards.
 */
using System.Windows;

namespace RalraDex {
    /// <summary>
    /// Interaction logic for MessageDialog.xaml
    /// </summary>
    public partial class MessageDialog : Window {
        /// <summary>
        /// Stays null when the window is closed without pressing either button.
        /// </summary>
        public bool? DialogResult {
            get;
            private set;
        }
        public MessageDialog() {
            InitializeComponent();
        }
        private void cancelBtn_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
            this.Close();
        }
        private void okBtn_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
            this.Close();
        }
    }
}
