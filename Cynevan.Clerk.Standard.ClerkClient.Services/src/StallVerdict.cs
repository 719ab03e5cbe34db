/*
 * What StallPolicy decides for a silent session: keep waiting, or reclaim it.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public enum StallVerdict
{
    Wait,
    Reclaim
}
