/*
 * One way of using a credential on a target (http login, database query, FTP, SSH, git, a CLI
 * program). The broker hands the adapter the context with the decrypted secret and redacts its
 * output afterwards; an adapter keeps the secret in memory and passes it only to the target.
 */
namespace Cynevan.Clerk.Standard.Secrets
{
    public interface ISecretAdapter
    {
        /// <summary>The adapter name the task uses in secret_exec (or the fill mode).</summary>
        string Name { get; }

        SecretAdapterResult Execute(SecretExecutionContext context);
    }
}
