/*
 * The prompt the secret tools name (SecretToolHost hands SecretPromptWindow.Show to the broker):
 * it opens SecretPromptDialog on the UI thread, from whatever thread the tool call runs on. This
 * entry is a plain class, so that the tool host loads without the WPF assemblies where a test
 * hands in its own prompt.
 */
using System.Windows;
using Cynevan.Clerk.Standard.Secrets;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    public static class SecretPromptWindow
    {
        /// <summary>Without a running application the request counts as cancelled.</summary>
        public static SecretPromptResult Show(SecretRequestInput input)
        {
            var app = Application.Current;
            if (app == null || input == null) return new SecretPromptResult { Cancelled = true };
            return app.Dispatcher.Invoke(() => SecretPromptDialog.Ask(input));
        }
    }
}
