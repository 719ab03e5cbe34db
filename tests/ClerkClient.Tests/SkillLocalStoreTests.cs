/*
 * A local skill folder is listed with its front matter, zipped and extracted again; its origin
 * index is kept when it cannot be read.
 */
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class SkillLocalStoreTests : IDisposable
{
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");

    public SkillLocalStoreTests()
    {
        var paths = TestPaths.Use();
        Environment.SetEnvironmentVariable("HOME", paths.RootDir);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("HOME", _home);

    [Fact]
    public void SkillIsListedZippedAndExtracted()
    {
        var md = "---\nname: 周报助手\ndescription: 写周报\nversion: 1.2\n---\n正文";
        SkillLocalStore.SaveSkillMd("weekly", md);
        var scripts = Path.Combine(SkillLocalStore.SkillsRoot, "weekly", "scripts");
        Directory.CreateDirectory(scripts);
        File.WriteAllText(Path.Combine(scripts, "run.py"), "print(1)");

        var listed = Assert.Single(SkillLocalStore.ListLocalSkills());
        Assert.Equal(("weekly", "周报助手", "写周报", "1.2"), (listed.Slug, listed.Name, listed.Description, listed.Version));

        var zip = SkillLocalStore.ZipSkill("weekly");
        SkillLocalStore.ExtractSkill(zip, "copy");

        var copy = Path.Combine(SkillLocalStore.SkillsRoot, "copy");
        Assert.Equal(md, File.ReadAllText(Path.Combine(copy, "SKILL.md")));
        Assert.Equal("print(1)", File.ReadAllText(Path.Combine(copy, "scripts", "run.py")));
    }

    [Fact]
    public void ExtractMakesTheFoldersOfDirectoryEntries()
    {
        using var ms = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            archive.CreateEntry("scripts/");
            using (var w = new StreamWriter(archive.CreateEntry("scripts/run.py").Open())) w.Write("print(1)");
        }

        SkillLocalStore.ExtractSkill(ms.ToArray(), "packed");

        Assert.Equal("print(1)", File.ReadAllText(Path.Combine(SkillLocalStore.SkillsRoot, "packed", "scripts", "run.py")));
    }

    [Fact]
    public void OriginIndexThatCannotBeReadIsNotOverwritten()
    {
        var index = Path.Combine(ConfigService.DataHome, "skills.json");
        Directory.CreateDirectory(ConfigService.DataHome);
        const string halfWritten = "{\"weekly\":{\"Origin\":\"market\",\"SourceSkillId\":\"";
        File.WriteAllText(index, halfWritten);

        SkillSyncStore.MarkLocal("draft");

        Assert.Equal(halfWritten, File.ReadAllText(index));
    }

    [Fact]
    public void ExtractSkipsEntriesThatClimbOutOfTheFolder()
    {
        using var ms = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(archive.CreateEntry("../evil.txt").Open())) w.Write("x");
            using (var w = new StreamWriter(archive.CreateEntry("SKILL.md").Open())) w.Write("ok");
        }

        SkillLocalStore.ExtractSkill(ms.ToArray(), "safe");

        Assert.False(File.Exists(Path.Combine(SkillLocalStore.SkillsRoot, "evil.txt")));
        Assert.Equal("ok", File.ReadAllText(Path.Combine(SkillLocalStore.SkillsRoot, "safe", "SKILL.md")));
    }
}
