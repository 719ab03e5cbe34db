/*
 * The help guide as the cloud sends it (ClientGuideDoc) and as GuideDocService hands it out
 * (GuideDocResult, which also says which copy it came from: bundled, cache, cloud or none).
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class ClientGuideDoc
{
    public string Version { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public string Content { get; set; } = "";
}

/// <summary>Error is set only when no copy of the guide could be loaded.</summary>
public class GuideDocResult
{
    public string Version { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public string Content { get; set; } = "";
    public string Source { get; set; } = "";
    public string Error { get; set; } = "";
}
