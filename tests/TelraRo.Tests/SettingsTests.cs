using App.Tracking;
using Licensing;
using Localization;
using TelraRo.Core.Engine;
using TelraRo.Core.Licensing;
using Xunit;

namespace TelraRo.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_round_trip_keeps_table_configs_and_keybinds_and_drops_copied_defaults()
    {
        string path = Path.Combine(Path.GetTempPath(), "telraro-test-" + Guid.NewGuid().ToString("N"), "settings.json");
        var settings = new Settings { CurrencySymbol = StringTable.GetString664(), OutlineStyle = OutlineStyle.Rainbow };
        // " Table 1 ", "table 1" and "Table 1" all reach one entry, since "TABLE 1" later reads
        // both values.
        settings.RngFor(" Table 1 ").Max = 50;
        settings.RngFor("table 1").RollOn = RngRollOn.Click;
        // This value equals the default and is dropped on save, so a later default change shows
        // through (0.5 below).
        settings.PotOddsFor("Table 1").Y = settings.PotOddsDefaults.Y;
        settings.SprFor("Table 2").Scale = 1.5;
        settings.SaveOn(StringTable.GetString657(), "Table 2", true);
        settings.Keybinds.Add(new Keybind { Name = "Fold", Vk = 0x46, Mods = Keybind.Ctrl, HasSpot = true, X = 0.25, Y = 0.75 });
        // The e-mail key is mixed case here and is read back in lower case.
        settings.AccountHeroes["Player@Example.com"] = "Hero";
        settings.SaveTo(path);

        Settings loaded = Settings.LoadFrom(path);

        Assert.Equal((StringTable.GetString664(), OutlineStyle.Rainbow), (loaded.CurrencySymbol, loaded.OutlineStyle));
        RngConfig rng = loaded.RngFor("TABLE 1");
        // Min was never set and keeps its default of 1.
        Assert.Equal((50, RngRollOn.Click, 1), (rng.Max, rng.RollOn, rng.Min));
        Assert.Equal((1.5, true), (loaded.SprFor("table 2").Scale, loaded.EffectiveOn(StringTable.GetString657(), "table 2")));
        loaded.PotOddsDefaults.Y = 0.5;
        Assert.Equal(0.5, loaded.PotOddsFor("table 1").Y);
        Keybind fold = loaded.Keybinds.Last();
        Assert.Equal(("Fold", true, 0.75), (fold.Name, fold.IsReady, fold.Y));
        Assert.Equal("Hero", loaded.AccountHeroes["player@example.com"]);

        // An unreadable file loads defaults and leaves a copy of itself beside the path.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(StringTable.GetString198(), Settings.LoadFrom(path).CurrencySymbol);
        Assert.True(File.Exists(path + StringTable.GetString659()));
    }

    [Fact]
    public void Usage_counters_share_one_file_and_a_flush_that_cannot_read_it_keeps_the_others()
    {
        string path = Path.Combine(TestFiles.NewDir(), "usage.json");
        // Disposing the first counter writes its hit to the shared file.
        using (var first = PersistentCounter.OpenWithDelay("first", path, TimeSpan.FromHours(1))) first.RecordHit();
        var second = PersistentCounter.OpenWithDelay("second", path, TimeSpan.FromHours(1));
        second.RecordMiss();
        // Held exclusively, the file cannot be read by Flush. The first counter's hit must
        // survive, and the miss is written once the lock is released.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) second.Flush();
        second.Dispose();

        // The name "FIRST " still finds "first", so names are trimmed and case-folded.
        Assert.Equal(1, PersistentCounter.OpenWithDelay("FIRST ", path, TimeSpan.FromHours(1)).GetHits());
        Assert.Equal(1, PersistentCounter.OpenWithDelay("second", path, TimeSpan.FromHours(1)).GetMisses());
    }

    [Fact]
    public void Email_resends_wait_one_two_then_five_minutes_within_an_hour()
    {
        // The clock is fixed and advanced by hand, so the cooldowns are exact.
        DateTimeOffset now = DateTimeOffset.UnixEpoch;
        var limiter = new EmailAttemptLimiter(() => now);

        limiter.RecordAttempt(EmailKind.Reset, " Player@Example.com ");
        Assert.Equal(TimeSpan.FromSeconds(60), limiter.GetRemainingCooldown(EmailKind.Reset, "player@example.com"));
        // Cooldowns are kept per kind: a Reset attempt leaves Confirm free.
        Assert.Equal(TimeSpan.Zero, limiter.GetRemainingCooldown(EmailKind.Confirm, "player@example.com"));
        now += TimeSpan.FromSeconds(61);
        limiter.RecordAttempt(EmailKind.Reset, "player@example.com");
        Assert.Equal(TimeSpan.FromMinutes(2), limiter.GetRemainingCooldown(EmailKind.Reset, "player@example.com"));
        now += TimeSpan.FromMinutes(3);
        limiter.RecordAttempt(EmailKind.Reset, "player@example.com");
        limiter.RecordAttempt(EmailKind.Reset, "player@example.com");
        // The third and fourth attempts within the hour raise the wait to five minutes.
        Assert.Equal("5:00", EmailAttemptLimiter.FormatDuration(limiter.GetRemainingCooldown(EmailKind.Reset, "player@example.com")));
        now += TimeSpan.FromHours(1);
        limiter.RecordAttempt(EmailKind.Reset, "player@example.com");
        // After an hour the count starts over at 60 s.
        Assert.Equal(TimeSpan.FromSeconds(60), limiter.GetRemainingCooldown(EmailKind.Reset, "player@example.com"));
        // Partial seconds round up: 124.2 s is 2:04.2, which shows as 2:05.
        Assert.Equal("2:05", EmailAttemptLimiter.FormatDuration(TimeSpan.FromSeconds(124.2)));
    }
}
