/*
 * Shows an About window: on construction it puts the running assembly's version into a short "v"
 * label, two click handlers open a modal message dialog with statement or license text from
 * resources, and the OK button closes the window.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RalraDex.Pages.Titlelink
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public string appVersion { get; set; }
        string curToolVer;
        public About()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it writes to versionText, which is created
            // there.
            getAppVersion();
        }
        void getAppVersion()
        {
            System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            appVersion = ver.ToString();
            curToolVer = appVersion.Substring(0, appVersion.LastIndexOf('.'));
            string shortAppVersion = appVersion.Substring(0, appVersion.LastIndexOf('.'));
            string temp = shortAppVersion.Substring(shortAppVersion.LastIndexOf('.') + 1);
            // A zero third component is dropped too: "1.2.0" shows as "v1.2", while "1.2.3" stays
            // "v1.2.3".
            if (int.Parse(temp) == 0)
            {
                shortAppVersion = shortAppVersion.Substring(0, shortAppVersion.LastIndexOf('.'));
            }
            versionText.Text = 'v' + shortAppVersion;
        }
        private void StatementLabe_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            showMessageDialog(Properties.Resources.MSG_Statement);
        }

        private void EULABtn_Click(object sender, MouseButtonEventArgs e)
        {
            showMessageDialog(Properties.Resources.MSG_LicenseTerms);
        }

        void showMessageDialog(string contentText)
        {
            MessageDialog msg = new MessageDialog();
            // Ties the dialog to this window as its owner; ShowDialog then blocks until the dialog
            // closes.
            msg.Owner = this;
            msg.InfoContentTB.Text = contentText;
            msg.ShowDialog();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
