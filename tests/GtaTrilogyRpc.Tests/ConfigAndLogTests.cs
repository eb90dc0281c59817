/*
 * Tests ConfigStore.Load and the process-wide Log against real files in temporary folders. The
 * config tests cover creating a missing file with defaults, loading hand-edited JSON with comments
 * and trailing commas, clamping intervals, migrating older settings and saving the result, falling
 * back from an invalid Discord application id, and leaving a broken file untouched. The log tests
 * cover level filtering, line format and size-based rotation. Tests that point Log at a file reset
 * it to no file in a finally block, so the next test in the shared collection starts from the same
 * setup.
 */
using GtaTrilogyRpc.Core.Config;
using GtaTrilogyRpc.Core.Diagnostics;
using GtaTrilogyRpc.Core.Games;

namespace GtaTrilogyRpc.Tests;

// One collection: both configure the process-wide Log.
[Collection("Log")]
public class ConfigStoreTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this path is computed afresh per test.
    /// </summary>
    private readonly string _path = Path.Combine(TestData.TempDir(), "config.json");

    [Fact]
    public void MissingFileIsCreatedWithDefaults()
    {
        var config = ConfigStore.Load(_path);

        Assert.True(ConfigStore.LastLoadCreatedFile);
        Assert.Null(ConfigStore.LastLoadError);
        Assert.True(File.Exists(_path));
        Assert.Equal(1000, config.PollIntervalMs);
        Assert.Equal("sa_logo", config.For(GameId.SanAndreas).Assets.LargeImage);
        // A second load reads back the created file and gives the same poll interval.
        Assert.Equal(config.PollIntervalMs, ConfigStore.Load(_path).PollIntervalMs);
    }

    [Fact]
    public void CommentsAndTrailingCommasLoadAndClampingAloneDoesNotRewrite()
    {
        // Worked values: pollIntervalMs 50 is raised to 250 and processScanIntervalMs 100000 is
        // lowered to 60000. The file must still stay byte-for-byte as written, because clamping
        // alone does not trigger a save.
        const string json = "{\n  // hand-edited\n  \"pollIntervalMs\": 50,\n  \"processScanIntervalMs\": 100000,\n  \"logLevel\": \"Debug\",\n}";
        File.WriteAllText(_path, json);

        var config = ConfigStore.Load(_path);

        Assert.Null(ConfigStore.LastLoadError);
        Assert.False(ConfigStore.LastLoadCreatedFile);
        Assert.Equal(250, config.PollIntervalMs);
        Assert.Equal(60_000, config.ProcessScanIntervalMs);
        Assert.Equal(LogLevel.Debug, config.LogLevel);
        Assert.Equal(json, File.ReadAllText(_path));
    }

    [Fact]
    public void LegacySharedImageBecomesEachGamesOwnAndIsSaved()
    {
        // The old shared image "LOGO" under Gta3 is replaced by per-game defaults, gta3_logo for
        // GTA III and vc_logo for Vice City, and the file is saved without it. Vice City's enabled
        // false survives a reload.
        File.WriteAllText(_path, """{ "games": { "Gta3": { "assets": { "largeImage": "LOGO" } }, "ViceCity": { "enabled": false } } }""");

        var config = ConfigStore.Load(_path);

        Assert.Equal("gta3_logo", config.For(GameId.Gta3).Assets.LargeImage);
        Assert.Equal("vc_logo", config.For(GameId.ViceCity).Assets.LargeImage);
        var saved = File.ReadAllText(_path);
        Assert.Contains("\"gta3_logo\"", saved);
        Assert.DoesNotContain("\"logo\"", saved, StringComparison.OrdinalIgnoreCase);
        Assert.False(ConfigStore.Load(_path).For(GameId.ViceCity).Enabled);
    }

    [Fact]
    public void RemovedRegionImagesSettingIsRewrittenOut()
    {
        // The regionImages key disappears from the saved file, while the showVehicle value is
        // kept.
        File.WriteAllText(_path, """{ "presence": { "showVehicle": false }, "regionImages": { "LA": "ls" } }""");

        var config = ConfigStore.Load(_path);

        Assert.False(config.Presence.ShowVehicle);
        var saved = File.ReadAllText(_path);
        Assert.DoesNotContain("regionImages", saved);
        Assert.Contains("\"showVehicle\": false", saved);
    }

    [Fact]
    public void InvalidApplicationIdIsWarnedAboutAndFallsBackToTheDefault()
    {
        var log = Path.Combine(Path.GetDirectoryName(_path)!, "app.log");
        // The warning goes to Log, so Log is pointed at a file in the same temporary folder to
        // read it back.
        Log.Configure(log, console: false, LogLevel.Info);
        try
        {
            // "12ab" falls back to the default id with a warning, the padded 18-digit id is
            // trimmed, and the bad value stays in the file.
            File.WriteAllText(_path, """{ "games": { "SanAndreas": { "discordApplicationId": "12ab" }, "Gta3": { "discordApplicationId": " 123456789012345678 " } } }""");

            var config = ConfigStore.Load(_path);

            Assert.Equal(AppConfig.DefaultDiscordApplicationId, config.For(GameId.SanAndreas).EffectiveApplicationId);
            Assert.Equal("123456789012345678", config.For(GameId.Gta3).EffectiveApplicationId);
            Assert.Contains("WRN games.SanAndreas.discordApplicationId \"12ab\" is not a valid", File.ReadAllText(log));
            Assert.Contains("12ab", File.ReadAllText(_path));
        }
        finally
        {
            Log.Configure(null, console: false, LogLevel.Info);
        }
    }

    [Fact]
    public void BrokenFileGivesDefaultsAndAnErrorAndIsLeftUnchanged()
    {
        var bytes = "{ \"pollIntervalMs\": 2000,\n  \"presence\": { oops } }"u8.ToArray();
        File.WriteAllBytes(_path, bytes);

        var config = ConfigStore.Load(_path);

        Assert.StartsWith("config.json has an error near line 2", ConfigStore.LastLoadError);
        Assert.Equal(1000, config.PollIntervalMs);
        Assert.Equal(bytes, File.ReadAllBytes(_path));
    }
}

[Collection("Log")]
public class LogTests
{
    private readonly string _path = Path.Combine(TestData.TempDir(), "logs", "app.log");

    [Fact]
    public void WritesOnlyAtOrAboveTheMinimumLevel()
    {
        // With Warning as the minimum, the Debug and Info calls are dropped, leaving two lines.
        Log.Configure(_path, console: false, LogLevel.Warning);
        try
        {
            Log.Debug("debug line");
            Log.Info("info line");
            Log.Warn("warn line", new InvalidOperationException("why"));
            Log.Error("error line");
        }
        finally
        {
            Log.Configure(null, console: false, LogLevel.Info);
        }

        var lines = File.ReadAllLines(_path);
        Assert.Equal(2, lines.Length);
        // An exception passed with the message is appended after " | " as its type name and
        // message.
        Assert.EndsWith(" WRN warn line | InvalidOperationException: why", lines[0]);
        Assert.EndsWith(" ERR error line", lines[1]);
    }

    [Fact]
    public void RotatesAtOneMebibyteKeepingThreeOlderFiles()
    {
        Log.Configure(_path, console: false, LogLevel.Info);
        try
        {
            File.WriteAllText(_path + ".1", "one");
            File.WriteAllText(_path + ".2", "two");
            File.WriteAllText(_path + ".3", "three");
            // The log starts one byte short of 1 MiB, so the first line is appended without
            // rotating and .1 still holds "one". The file is now over the limit, so the next line
            // rotates first: the log becomes .1, .1 becomes .2, .2 becomes .3, the old .3 is
            // dropped, and no .4 appears.
            File.WriteAllBytes(_path, new byte[1024 * 1024 - 1]);
            Log.Info("below the limit");
            Assert.Equal("one", File.ReadAllText(_path + ".1"));

            Log.Info("after rotation");
        }
        finally
        {
            Log.Configure(null, console: false, LogLevel.Info);
        }

        Assert.EndsWith(" INF after rotation" + Environment.NewLine, File.ReadAllText(_path));
        Assert.EndsWith("below the limit" + Environment.NewLine, File.ReadAllText(_path + ".1"));
        Assert.Equal("one", File.ReadAllText(_path + ".2"));
        Assert.Equal("two", File.ReadAllText(_path + ".3"));
        Assert.False(File.Exists(_path + ".4"));
    }
}
