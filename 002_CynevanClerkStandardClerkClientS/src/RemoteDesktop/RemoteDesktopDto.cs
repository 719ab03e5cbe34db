namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
}
