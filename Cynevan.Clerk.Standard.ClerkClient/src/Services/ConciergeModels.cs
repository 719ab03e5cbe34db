using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>A recent, live topic the Concierge is allowed to resume. A route
/// result should refer to a <see cref="TopicId"/> from this list.</summary>
/// <param name="Label">Human label for confirming the topic with the user.</param>
/// <param name="MinutesAgo">How recently the topic was active.</param>
public sealed record ConciergeTopicHint(
    string Project,
    string TopicId,
    string Label,
    int MinutesAgo);

/// <summary>The single input to the router. <see cref="Workspaces"/> lists the
/// workspaces that can be chosen; <see cref="ActiveScope"/> is the scope
/// currently shown (or "" on a blank session). <see cref="HasAttachments"/>
/// carries the staged-file signal.</summary>
public sealed record ConciergeRouteInput(
    string Text,
    IReadOnlyList<string> Workspaces,
    string ActiveScope,
    bool HasAttachments,
    IReadOnlyList<ConciergeTopicHint> Topics);

/// <summary>Resolution of a blocking ask. <see cref="Kind"/> names the kind of
/// ask, <see cref="State"/> its outcome, <see cref="AnswersJson"/> the answers
/// given and <see cref="DoneText"/> the text shown once it is done.</summary>
public sealed record ConciergeAskResolved(
    string SessionId,
    string AskId,
    string Kind,
    string State,
    string AnswersJson,
    string DoneText);

/// <summary>The router's decision: the chosen scope and topic, the intent,
/// the acknowledgement text, and the candidates when the choice is ambiguous.</summary>
public sealed record ConciergeRouteResult(
    string Scope,
    string TopicId,
    string TopicLabel,
    ConciergeIntent Intent,
    string AckText,
    bool Continue,
    bool Ambiguous,
    IReadOnlyList<string> Candidates);
