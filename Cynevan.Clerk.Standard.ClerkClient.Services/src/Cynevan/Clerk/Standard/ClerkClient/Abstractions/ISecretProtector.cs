/*
 * Encrypts and decrypts secrets for the current user (DPAPI on Windows). SecretVault and the
 * cached sign-in token go through it.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Abstractions;

public interface ISecretProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] cipher);
}
