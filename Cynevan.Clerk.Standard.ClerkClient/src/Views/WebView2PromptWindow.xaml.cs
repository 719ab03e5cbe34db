/*
 * Asks whether to install the missing WebView2 Runtime. The dialog result is true when the user
 * chooses to install; closing or "退出" gives false, and the main window then shuts down.
 */
using System.Windows;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    public partial class WebView2PromptWindow : Window
    {
        public WebView2PromptWindow()
        {
            InitializeComponent();
        }

        private void Install_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
