/*
 * Asks the user for a credential when a task calls secret_request: it shows the label, purpose,
 * target and the adapters and commands the credential will be allowed, and takes a username and
 * password (prefilled from the vault when one is saved), whether to save it, and whether to use
 * saved credentials without asking next time. The model never sees what is typed here.
 * SecretPromptWindow.Show opens it on the UI thread.
 */
using System;
using System.Windows;
using Cynevan.Clerk.Standard.Secrets;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    public partial class SecretPromptDialog : Window
    {
        private readonly SecretRequestInput _input;
        private SecretPromptResult _result = new SecretPromptResult { Cancelled = true };

        private SecretPromptDialog(SecretRequestInput input)
        {
            InitializeComponent();
            _input = input;
            HeaderText.Text = "Clerk 请求使用凭据「" + input.Label + "」";
            DetailText.Text =
                "用途：" + (string.IsNullOrWhiteSpace(input.Purpose) ? "（未说明）" : input.Purpose) + Environment.NewLine +
                "目标：" + input.Target + Environment.NewLine +
                "适配器：" + string.Join(", ", input.AllowedAdapters) + Environment.NewLine +
                "允许命令：" + (input.AllowedBinaries.Count == 0 ? "（无）" : string.Join(", ", input.AllowedBinaries));
            ReentryText.Visibility = input.NeedsReentry ? Visibility.Visible : Visibility.Collapsed;
            UsernameBox.Text = input.Username ?? "";
            SecretBox.Password = input.PrefillSecret ?? "";
            AutoUseBox.IsChecked = input.AutoUseSaved;
        }

        /// <summary>Shows the dialog modally and returns the answer; closing it counts as cancelled.</summary>
        public static SecretPromptResult Ask(SecretRequestInput input)
        {
            var window = new SecretPromptDialog(input);
            window.ShowDialog();
            return window._result;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var secret = SecretBox.Password ?? "";
            _result = new SecretPromptResult
            {
                Cancelled = false,
                Secret = secret,
                Username = (UsernameBox.Text ?? "").Trim(),
                Remember = RememberBox.IsChecked == true,
                // An unchanged prefilled password means the saved one.
                UseSaved = _input.HasSavedSecret && secret == (_input.PrefillSecret ?? ""),
                AutoUseSaved = AutoUseBox.IsChecked == true,
            };
            DialogResult = true;
        }
    }
}
