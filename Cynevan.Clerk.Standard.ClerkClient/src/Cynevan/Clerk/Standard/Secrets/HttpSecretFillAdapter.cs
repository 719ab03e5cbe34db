/*
 * The "http" adapter: logs in to a JSON login endpoint on the credential's target by posting the
 * username and secret (field names from userSelector/passwordSelector, default username/password)
 * to params.url, and returns the answer.
 */
namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class HttpSecretFillAdapter : ISecretAdapter
    {
        public string Name => "http";

        public SecretAdapterResult Execute(SecretExecutionContext context)
        {
            return SecretAdapterHelpers.SendLogin(context, asForm: false);
        }
    }
}
