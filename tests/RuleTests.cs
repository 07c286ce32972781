/*
 * Checks single rules of the add-in's parts: when AutoSaver saves or sends keys, InvHost's
 * savability reasons and native saves, hotkey parsing, the limits Settings.Load applies, the trial
 * and stored-license states of Licensing, and MiniJson. Tests start from a fresh trial of 100
 * saves, so a count still at 100 shows nothing was charged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AutoSaveExpert;
using Xunit;

namespace AutoSaveExpert.Tests;

public class AutoSaverTests : TestBase
{
    [Fact]
    public void SaveNowInNativeModeSavesTheModifiedDocumentOrSaysWhyNot()
    {
        string path = Doc("a.ipt", "old");
        var app = StartInventor(path);
        Edit(app, 0, "new");
        var native = new Settings { UseKey = false };

        // A manual native save writes the edited text; with no document open it explains why, and
        // neither call charges the trial.
        Assert.Equal("Saved with Inventor 2026 (stand-in)'s Save command.", Saver(app).SaveNow(native));
        Assert.Equal("new", File.ReadAllText(path));
        Assert.Equal("Nothing sent: no document is open.", Saver(StartInventor()).SaveNow(native));
        Assert.Equal(100, Licensing.Current.SavesLeft);
    }

    [Fact]
    public void KeyModeSendsOnlyWhileInventorIsTheActiveWindow()
    {
        // IdleSeconds is saved as 0, so the two ticks below differ only in which window is in
        // front.
        new Settings { IdleSeconds = 0 }.Save();
        var app = StartInventor(Doc("a.ipt", "part"));
        var saver = Saver(app);
        Edit(app, 0, "new");

        // With another handle in front the tick waits, logs why and charges nothing; with the main
        // frame in front it sends Ctrl+S and charges one save.
        Native.SetForegroundWindow(new IntPtr(12345));
        TickAfterInterval(saver);
        Assert.Contains("waiting: the application is not the active window", LogText);
        Assert.Equal(100, Licensing.Current.SavesLeft);

        Native.SetForegroundWindow(new IntPtr(app.MainFrameHWND));
        TickAfterInterval(saver);
        Assert.Contains("sent Ctrl+S to Inventor 2026 (stand-in)", LogText);
        Assert.Equal(99, Licensing.Current.SavesLeft);
    }

    [Fact]
    public void NothingIsSavedWhileDisabled()
    {
        TickOnEditedDocument(enabled: false);
        Assert.Equal("old", SavedText);
        Assert.Equal(100, Licensing.Current.SavesLeft);
    }
}

public class InvHostTests : TestBase
{
    [Fact]
    public void CheckSavableGivesTheReasonOfTheActiveDocument()
    {
        // Null means savable; otherwise the reason concerns the active document: none open, never
        // saved, read-only, or, with the first argument true, no unsaved changes, since the same
        // clean pair passes with it false.
        Assert.Equal("no document is open", new InvHost(StartInventor()).CheckSavable(false, true));
        Assert.Equal("the document has never been saved", new InvHost(StartInventor(Doc("new.ipt", null))).CheckSavable(false, false));
        string ro = Doc("ro.ipt", "x");
        File.SetAttributes(ro, FileAttributes.ReadOnly);
        Assert.Equal("the file is read-only", new InvHost(StartInventor(ro)).CheckSavable(false, false));
        var host = new InvHost(StartInventor(Doc("a.ipt", "x"), Doc("b.ipt", "y")));
        Assert.Equal("no unsaved changes", host.CheckSavable(true, false));
        Assert.Null(host.CheckSavable(false, false));
    }

    [Fact]
    public void SaveNativeForAllOpenSkipsTheIneligibleAndLogsAFailure()
    {
        string a = Doc("a.ipt", "a"), locked = Doc("locked.ipt", "l"), ro = Doc("ro.ipt", "r"), c = Doc("c.ipt", "c");
        File.SetAttributes(ro, FileAttributes.ReadOnly);
        var app = StartInventor(a, locked, ro, Doc("new.ipt", null), c);
        // All five are edited, then c is restored and marked clean, so the all-open save returns
        // 1: only a is written, locked fails under the FileShare.None stream and is logged, ro and
        // the never-saved new.ipt are skipped, and clean c is left.
        for (int i = 0; i < 5; i++) Edit(app, i, "edited");
        Edit(app, 4, "c");
        app.Documents[4].Dirty = false;
        var host = new InvHost(app);
        Assert.Null(host.CheckSavable(true, true));

        using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Equal(1, host.SaveNative(true, true));
        Assert.Equal("edited", File.ReadAllText(a));
        Assert.Equal("r", File.ReadAllText(ro));
        Assert.Contains("could not save locked.ipt", LogText);
    }

    [Fact]
    public void SaveNativeForTheActiveDocumentLetsAFailureThrough()
    {
        // For the active document alone the IOException from the locked file reaches the caller
        // instead.
        string locked = Doc("locked.ipt", "l");
        var host = new InvHost(StartInventor(locked));
        using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(() => host.SaveNative(false, false));
    }
}

public class HotkeyAndSettingsTests : TestBase
{
    [Theory]
    [InlineData("ctrl+shift+s", true, "Ctrl+Shift+S")]
    [InlineData("F5", true, "F5")]
    [InlineData("Alt+Win+Enter", true, "Alt+Win+Enter")]
    [InlineData("Ctrl+A+B", true, "Ctrl+B")]
    [InlineData("Shift+S", false, "Shift+S")]
    [InlineData("Ctrl+ControlKey", false, "Ctrl")]
    [InlineData("Ctrl++S", false, "Ctrl")]
    [InlineData("Ctrl+Nope", false, "Ctrl")]
    [InlineData(" ", false, "")]
    public void TryParseAcceptsOnlyValidChords(string text, bool ok, string shown)
    {
        // Names match without regard to case and show in canonical form; a function key needs no
        // modifier, a later main key replaces an earlier one (Ctrl+A+B gives Ctrl+B) and Shift
        // alone is not enough. A modifier as main key, an empty part or an unknown name fails,
        // showing only the modifiers read before it; hk is set even then.
        Assert.Equal(ok, Hotkey.TryParse(text, out var hk));
        Assert.Equal(ok, hk.IsValid);
        Assert.Equal(shown, hk.ToString());
    }

    [Fact]
    public void LoadClampsNumbersAndKeepsTheDefaultForABadChord()
    {
        // Load clamps IntervalMinutes to 1–240 (999 gives 240, 0 gives 1) and IdleSeconds to 0–120
        // (-4 gives 0, 500 gives 120), swaps the invalid chord S for Ctrl+S and reads both true
        // and 1 as true.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Settings.Dir).FullName, "settings.ini"),
            "IntervalMinutes=999\nIdleSeconds=-4\nHotkey=S\nEnabled=true\nAllOpen=1\n");
        var s = Settings.Load();
        Assert.Equal(240, s.IntervalMinutes);
        Assert.Equal(0, s.IdleSeconds);
        Assert.Equal("Ctrl+S", s.Hotkey);
        Assert.True(s.Enabled && s.AllOpen);
        File.WriteAllText(Path.Combine(Settings.Dir, "settings.ini"), "IntervalMinutes=0\nIdleSeconds=500\n");
        Assert.Equal(1, Settings.Load().IntervalMinutes);
        Assert.Equal(120, Settings.Load().IdleSeconds);
    }

    [Fact]
    public void GetHotkeyFallsBackOnlyForTextThatDoesNotParse()
    {
        // An unknown key name gives the shared Default instance, but a bare S comes back as an
        // invalid hotkey rather than the default, unlike Load, which replaces it.
        Assert.Same(Hotkey.Default, new Settings { Hotkey = "Ctrl+Nope" }.GetHotkey());
        Assert.False(new Settings { Hotkey = "S" }.GetHotkey().IsValid);
    }
}

public class LicensingTests : TestBase
{
    [Fact]
    public void TheTrialCountsDownToItsEnd()
    {
        for (int i = 0; i < Licensing.TrialSaves - 1; i++) Licensing.RecordSave();
        Assert.Equal(LicenseKind.Trial, Licensing.Current.Kind);
        Assert.True(Licensing.CanAutoSave);
        // The last of TrialSaves saves returns TrialOver with 0 left and ends automatic saving.
        var last = Licensing.RecordSave();
        Assert.Equal(LicenseKind.TrialOver, last.Kind);
        Assert.Equal(0, last.SavesLeft);
        Assert.False(Licensing.CanAutoSave);
    }

    [Fact]
    public void ACorruptTrialRecordCountsAsUsedUp()
    {
        Directory.CreateDirectory(Settings.Dir);
        // A malformed trial record counts as a used-up trial, not a fresh one.
        File.WriteAllText(Path.Combine(Settings.Dir, "state.dat"), "3,0:0000");
        Assert.Equal(LicenseKind.TrialOver, Licensing.Current.Kind);
        Assert.Equal(0, Licensing.Current.SavesLeft);
    }

    [Theory]
    [InlineData("revoked", 0, 0, "Your license is revoked.")]
    [InlineData("", 0, 0, "Your license is not active.")]
    [InlineData("granted", -1, 0, "Your license expired on ")]
    [InlineData("granted", 0, null, "could not be checked online")]
    public void AStoredLicenseThatFailsGivesTrialOverWithItsReason(string status, int expiresInDays, int? checkedDaysAgo, string reason)
    {
        var d = new Dictionary<string, string> { ["Key"] = "ABCD-1234", ["Status"] = status };
        // Expires is written only for a non-zero offset and LastCheck only when given, so the
        // cases are revoked, empty status, expired yesterday and never checked online; each gives
        // TrialOver with its reason in Note.
        if (expiresInDays != 0) d["Expires"] = DateTime.UtcNow.AddDays(expiresInDays).ToString("o");
        if (checkedDaysAgo != null) d["LastCheck"] = DateTime.UtcNow.AddDays(checkedDaysAgo.Value).ToString("o");
        Ini.Write(Path.Combine(Settings.Dir, "license.ini"), d);

        var info = Licensing.Current;
        Assert.Equal(LicenseKind.TrialOver, info.Kind);
        Assert.Contains(reason, info.Note);
        Assert.False(Licensing.CanAutoSave);
        // A failed license does not fall back to the trial: no saves are left.
        Assert.Equal(0, Licensing.RecordSave().SavesLeft);
    }

    [Fact]
    public void SummaryDescribesEachKind()
    {
        // Trial shows 100 − 60 = 40 left; a license without expiry shows the email as permanent,
        // and TrialOver appends Note after a newline.
        Assert.Equal("Free trial: 40 of 100 automatic saves left", new LicenseInfo { SavesUsed = 60 }.Summary);
        Assert.Equal("Licensed to a@b.c (permanent)", new LicenseInfo { Kind = LicenseKind.Licensed, Email = "a@b.c" }.Summary);
        Assert.StartsWith("Licensed (renews/ends 2030-06-1", new LicenseInfo { Kind = LicenseKind.Licensed, ExpiresUtc = new DateTime(2030, 6, 15, 12, 0, 0, DateTimeKind.Utc) }.Summary);
        Assert.Equal("Free trial finished (100 saves used). Buy a license to continue.\nWhy", new LicenseInfo { Kind = LicenseKind.TrialOver, Note = "Why" }.Summary);
    }
}

public class MiniJsonTests
{
    [Fact]
    public void ParsesNestedAnswersAndQuotesBack()
    {
        var json = MiniJson.Parse("{ \"id\": \"a1\", \"n\": 3, \"x\": null, \"l\": [1, {\"k\": \"v\"}],\n \"license_key\": {\"status\": \"gr\\u0061nted\", \"customer\": {\"email\": \"q\\\"@b\"}}, \"e\": {} }");
        // Get follows a key path and returns text: a number as its digits, null and missing keys
        // as empty; Child gives null for a missing key; escapes are decoded.
        Assert.Equal("a1", MiniJson.Get(json, "id"));
        Assert.Equal("3", MiniJson.Get(json, "n"));
        Assert.Equal("", MiniJson.Get(json, "x"));
        Assert.Equal("", MiniJson.Get(json, "missing", "deeper"));
        Assert.Equal("granted", MiniJson.Get(MiniJson.Child(json, "license_key"), "status"));
        Assert.Equal("q\"@b", MiniJson.Get(json, "license_key", "customer", "email"));
        Assert.Null(MiniJson.Child(json, "missing"));
        Assert.Equal("\"a\\\"b\\\\c\\n\\u0001\"", MiniJson.Quote("a\"b\\c\n\u0001"));
        Assert.Equal("a\"b\\c\n\u0001", MiniJson.Parse(MiniJson.Quote("a\"b\\c\n\u0001")));
    }
}
