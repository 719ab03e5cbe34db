/*
 * What the realtime notify hub sends. A notification has a Type (im-message, task-notify,
 * skill-share, userSkillChanged, remote-request, ...), a Title and Body for the balloon, and RefId
 * naming the thing it is about (a conversation, a task, a remote session); remote requests also
 * carry the controller's ControllerKey. A messenger chat relayed to this machine may carry
 * attachments, each a named file as base64 with its MIME type.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class NotifyPayload
{
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? RefId { get; set; }
    public string? ControllerKey { get; set; }
}

public class NotifyAttachment
{
    public string Name { get; set; } = "";
    public string Mime { get; set; } = "";
    public string Base64 { get; set; } = "";
}
