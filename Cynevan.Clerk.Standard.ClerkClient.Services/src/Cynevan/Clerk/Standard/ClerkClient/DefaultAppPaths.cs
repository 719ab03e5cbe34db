/*
 * Builds the client's folders under local application data, and switches to a separate
 * ClerkBit-Test root when CLERK_TEST_MODE is "1".
 */
using System;
using System.IO;
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;

namespace Cynevan.Clerk.Standard.ClerkClient;

public sealed class DefaultAppPaths : IAppPaths
{
    /// <summary>
    /// The variable is read on every access, so no path is cached.
    /// </summary>
    static bool TestMode => string.Equals(
            Environment.GetEnvironmentVariable("CLERK_TEST_MODE"), "1", StringComparison.OrdinalIgnoreCase);


    public string RootDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), TestMode ? "ClerkBit-Test" : "ClerkBit");
    /// <summary>
    /// These properties only build paths and never create folders. In test mode, for example, this
    /// gives LocalApplicationData\ClerkBit-Test\config.
    /// </summary>
    public string ConfigDir => Path.Combine(RootDir, "config");
    public string DataDir => Path.Combine(RootDir, "data");
    public string LogsDir => Path.Combine(RootDir, "logs");
    public string TempDir => Path.Combine(RootDir, "temp");
}
