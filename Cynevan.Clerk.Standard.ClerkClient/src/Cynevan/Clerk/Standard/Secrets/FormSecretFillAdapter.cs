/*
 * The "form" adapter: logs in to an HTML form on the credential's target by posting the username
 * and secret form-encoded (field names from userSelector/passwordSelector) to params.url, following
 * redirects with the session cookies, and returns the final page.
 */
namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class FormSecretFillAdapter : ISecretAdapter
    {
        public string Name => "form";

        public SecretAdapterResult Execute(SecretExecutionContext context)
        {
            return SecretAdapterHelpers.SendLogin(context, asForm: true);
        }
    }
}
