/*
 * Settings are written to settings.json and read back by LoadSettings; the permission whitelist
 * matches whole folders.
 */
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void SettingsAreWrittenAndReadBack()
    {
        var paths = TestPaths.Use();
        ConfigService.SetAllowRemoteControl(true);
        ConfigService.SetChatZoom(1.5);
        ConfigService.SaveSettings("plain");
        var file = Path.Combine(paths.ConfigDir, "settings.json");
        var saved = File.ReadAllText(file);

        ConfigService.SetAllowRemoteControl(false);
        ConfigService.SetChatZoom(0.8);
        ConfigService.SaveSettings("formatted");
        File.WriteAllText(file, saved);
        ConfigService.LoadSettings();

        Assert.True(ConfigService.AllowRemoteControl);
        Assert.Equal(1.5, ConfigService.ChatZoom);
        Assert.Equal("plain", ConfigService.RichPasteMode);
    }

    [Fact]
    public void LoadedValuesOutsideTheirRulesAreNotTaken()
    {
        var paths = TestPaths.Use();
        ConfigService.SaveSettings("ask");
        ConfigService.SetChatZoom(1.0);
        var file = Path.Combine(paths.ConfigDir, "settings.json");
        var doc = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        doc["richPasteMode"] = "shouting";
        doc["chatZoom"] = 9.0;
        File.WriteAllText(file, doc.ToJsonString());

        ConfigService.LoadSettings();

        Assert.Equal("ask", ConfigService.RichPasteMode);
        Assert.Equal(5.0, ConfigService.ChatZoom);
    }

    [Fact]
    public void WhitelistedFolderCoversItsOwnPathsButNotASiblingWithTheSamePrefix()
    {
        TestPaths.Use();
        ConfigService.AddPermissionWhitelist("external_directory", @"C:\work\repo");
        try
        {
            Assert.True(ConfigService.IsPermissionWhitelisted("external_directory", new[] { @"C:\work\repo\src\a.cs" }));
            Assert.False(ConfigService.IsPermissionWhitelisted("external_directory", new[] { @"C:\work\repo2\a.cs" }));
        }
        finally
        {
            foreach (var rule in ConfigService.GetPermissionWhitelist().ToList()) ConfigService.RemovePermissionWhitelist(rule.Id);
        }
    }
}
