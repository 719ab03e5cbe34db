/*
 * Installs the WebView2 Runtime through WebView2Installer as soon as it is shown, with the
 * installer's stages as its status text. On success the dialog closes with true; on failure it
 * shows what happened and closes with false when the user closes it.
 */
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    public partial class WebView2InstallWindow : Window
    {
        public WebView2InstallWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The installer reports from the UI thread's continuation or from the download, so the
            // status goes through the dispatcher.
            bool ok = await WebView2Installer.InstallAsync(s => Dispatcher.Invoke(() => StatusText.Text = s));
            // Closed by the user while installing: the dialog has already answered false.
            if (!IsVisible) return;
            if (ok && WebView2Installer.IsRuntimeInstalled())
            {
                DialogResult = true;
                return;
            }
            Progress.Visibility = Visibility.Collapsed;
            StatusText.Text = "WebView2 Runtime 安装失败。请检查网络，或从微软官网手动安装后重新启动 Clerk Bit。";
            CloseButton.Visibility = Visibility.Visible;
        }
    }
}
