/*
 * Asks the user to approve one secret script (secret_run) before it runs with a credential: it
 * shows the credential, the target, the script's name and hash and its full text, and, when the
 * script asks to read the plaintext password, a separate box to allow that. Deny is the default.
 */
using System;
using System.Windows;
using Cynevan.Clerk.Standard.Secrets;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    public partial class SecretScriptApprovalWindow : Window
    {
        private SecretScriptApprovalDecision _decision = new SecretScriptApprovalDecision();

        private SecretScriptApprovalWindow(SecretExecutionContext context, string script, string scriptHash, bool allowReveal)
        {
            InitializeComponent();
            string scriptName = "";
            context.Parameters?.TryGetValue("scriptName", out scriptName);
            HeaderText.Text =
                "Clerk 要用凭据「" + (context.Item?.Label ?? "") + "」（用户 " + context.Username + "）在 " + context.Target + " 上运行下面的脚本。" + Environment.NewLine +
                "脚本：" + scriptName + "    SHA-256：" + scriptHash;
            ScriptBox.Text = script ?? "";
            RevealBox.Visibility = allowReveal ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the window modally on the UI thread; without a running application the script is
        /// denied.
        /// </summary>
        public static SecretScriptApprovalDecision Show(SecretExecutionContext context, string script, string scriptHash, bool allowReveal)
        {
            var app = Application.Current;
            if (app == null || context == null) return new SecretScriptApprovalDecision();
            return app.Dispatcher.Invoke(() =>
            {
                var window = new SecretScriptApprovalWindow(context, script, scriptHash, allowReveal);
                window.ShowDialog();
                return window._decision;
            });
        }

        private void Allow_Click(object sender, RoutedEventArgs e)
        {
            _decision = new SecretScriptApprovalDecision { Allowed = true, AllowReveal = RevealBox.IsChecked == true };
            DialogResult = true;
        }
    }
}
