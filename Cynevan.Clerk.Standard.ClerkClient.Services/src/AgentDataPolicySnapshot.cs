/*
 * The account's agent-data policy: Level 0 uploads only session counts and flags, 1 adds the
 * redacted titles, 2 also the project folder name and the messages; MachineUsageUpload allows
 * sending the machine's daily token usage.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class AgentDataPolicySnapshot
{
    public int Level { get; set; }
    public bool MachineUsageUpload { get; set; }
}
