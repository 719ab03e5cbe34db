/*
 * Immutable records for the helper assistant: a model choice, an instant reply, and a turn's text
 * and error text.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public sealed record ConciergeModel(string ProviderId, string ModelId);

    public sealed record ConciergeInstantReply(ConciergeIntent Intent, string Text);

    public sealed record ConciergeTurnOutcome(string? Text, string? ErrorText);
}
