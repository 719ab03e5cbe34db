/*
 * A file staged for the next chat message: its display name and local path. LocalOnly marks a
 * file kept on this machine (the feedback screenshot) that is never sent to the agent.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Models
{
    public class UploadedFile
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public bool LocalOnly { get; set; }
    }
}
