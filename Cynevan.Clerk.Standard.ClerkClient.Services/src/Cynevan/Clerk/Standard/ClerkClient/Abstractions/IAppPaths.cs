/*
 * The client's folders: the root under local application data and the config, data, logs and temp
 * folders below it. DefaultAppPaths is the implementation that ClerkServices starts with.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Abstractions;

public interface IAppPaths
{
    string RootDir { get; }
    string ConfigDir { get; }
    string DataDir { get; }
    string LogsDir { get; }
    string TempDir { get; }
}
