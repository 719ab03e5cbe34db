/*
 * A chat-completion model as the recorder's analysis, titles, summaries and OCR call it.
 * LlmCompletionService is the OpenAI-compatible implementation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public interface ILlmCompletion
{
    Task<string> CompleteAsync(string system, string user, CancellationToken cancellationToken = default);

    /// <summary>maxTokens 0 leaves the limit to the model.</summary>
    Task<string> CompleteAsync(string system, string user, int maxTokens, CancellationToken cancellationToken = default);

    /// <summary>Calls onDelta with each piece of text as it arrives and returns the whole reply.</summary>
    Task<string> CompleteStreamAsync(string system, string user, Action<string> onDelta, CancellationToken cancellationToken = default);

    Task<string> CompleteVisionAsync(string system, string userText, string imageBase64, string mimeType, CancellationToken cancellationToken = default);
}
