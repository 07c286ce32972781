using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AutoSaveExpert;
using Xunit;

namespace AutoSaveExpert.Tests;

/// <summary>One test per job of shared/JOBS.md, through the add-in as the program joins it.</summary>
public class JobTests : TestBase
{
    [Fact]
    public void Job1_InventorLoadsTheManifestAndUnloadsOnClose()
    {
        var app = StartInventor(Doc("a.ipt", "part"));
        var server = LoadAddIn(app);
        var saver = Get<AutoSaver>(server, "_saver");

        // Loading alone shows the tray icon, adds exactly one Tools button, logs the start with
        // the host version and writes the hint marker.
        Assert.True(Get<NotifyIcon>(saver, "_tray").Visible);
        Assert.Equal(new[] { "AutoSave Expert" }, app.Frame.Tools.Items.OfType<ToolStripButton>().Select(b => b.Text));
        Assert.Contains("started in Inventor 2026", LogText);
        Assert.True(File.Exists(Path.Combine(Settings.Dir, "hint-shown-inv")));

        // Closing the shown main window is enough to stop the add-in: the icon hides, the timer
        // stops and the stop is logged.
        app.Frame.Show();
        app.Frame.Close();
        Assert.False(Get<NotifyIcon>(saver, "_tray").Visible);
        Assert.False(Get<Timer>(saver, "_timer").Enabled);
        Assert.Contains("stopped in Inventor 2026", LogText);
    }

    [Fact]
    public void Job2_TheToolsButtonOpensTheSettingsWindow()
    {
        var app = StartInventor();
        var server = LoadAddIn(app);
        app.Frame.Tools.Items.OfType<ToolStripButton>().Single().PerformClick();

        // Deactivate disposes a settings window that is still open instead of leaving it behind.
        var form = Application.OpenForms.OfType<SettingsForm>().Single();
        Assert.True(form.Visible);
        server.Deactivate();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void Job3_TheIntervalSavesThroughInventorAndCountsATrialSave()
    {
        // One interval tick on an edited document writes the edited text through the host's save,
        // charges one trial save and logs one document.
        TickOnEditedDocument();
        Assert.Equal("new", SavedText);
        Assert.Equal(99, Licensing.Current.SavesLeft);
        Assert.Contains("native save in Inventor 2026 (stand-in): 1 document", LogText);
    }

    [Fact]
    public void Job4_SaveNowFromTheSettingsWindowUsesTheValuesOnScreen()
    {
        var app = StartInventor(Doc("a.ipt", "part"));
        var form = OpenSettings(Saver(app), false);
        var test = Get<CheckBox>(form, "_chkEnabled").Parent.Controls.OfType<Button>().Single(b => b.Text == "Save now (test)");
        var result = Get<Label>(form, "_lblTestResult");

        // The first click sends the on-screen key and says so; after a bare S is captured the same
        // button refuses the invalid chord, and neither click is charged to the trial.
        test.PerformClick();
        Assert.Equal("Sent Ctrl+S to Inventor 2026 (stand-in).", result.Text);
        Call(form, "OnKeyCapture", Get<TextBox>(form, "_txtKey"), new KeyEventArgs(Keys.S));
        test.PerformClick();
        Assert.Equal("The key combination is not valid.", result.Text);
        Assert.Equal(100, Licensing.Current.SavesLeft);
    }

    [Fact]
    public void Job5_TheTraySwitchWritesOnlyEnabledAndTheStatusFollows()
    {
        new Settings { IntervalMinutes = 7, Hotkey = "Alt+F2" }.Save();
        var saver = Saver(StartInventor());
        var status = Get<ToolStripMenuItem>(saver, "_miStatus");
        Assert.Equal("Next save in about 7 min", status.Text);

        // Turning the switch off rewrites only Enabled: interval and hotkey read back as saved,
        // and the status shows Paused.
        Get<ToolStripMenuItem>(saver, "_miEnabled").PerformClick();
        var s = Settings.Load();
        Assert.False(s.Enabled);
        Assert.Equal(7, s.IntervalMinutes);
        Assert.Equal("Alt+F2", s.Hotkey);
        Assert.Equal("Paused", status.Text);
    }

    [Fact]
    public void Job6_TheAutoSaveTabShowsCapturesAndWritesTheSettings()
    {
        new Settings { IntervalMinutes = 12, UseKey = false, AllOpen = true }.Save();
        var saver = Saver(StartInventor());
        var form = OpenSettings(saver, false);
        Assert.Equal(12, Get<NumericUpDown>(form, "_numInterval").Value);
        Assert.True(Get<RadioButton>(form, "_rbAll").Checked);
        Assert.False(Get<TextBox>(form, "_txtKey").Enabled);

        // Key mode disables the all-open choice and selects the active document; Cancel then
        // writes nothing, so the saved settings keep key mode off.
        Get<RadioButton>(form, "_rbKey").Checked = true;
        Assert.False(Get<RadioButton>(form, "_rbAll").Enabled);
        Assert.True(Get<RadioButton>(form, "_rbActive").Checked);
        Call(form, "OnKeyCapture", Get<TextBox>(form, "_txtKey"), new KeyEventArgs(Keys.Control | Keys.Shift | Keys.F5));
        Assert.Equal("Ctrl+Shift+F5", Get<TextBox>(form, "_txtKey").Text);
        ((Button)form.CancelButton).PerformClick();
        Assert.False(Settings.Load().UseKey);

        // Confirmed with OK, the second window writes key mode, the chord and AllOpen false, keeps
        // the interval and disposes itself.
        form = OpenSettings(saver, false);
        Get<RadioButton>(form, "_rbKey").Checked = true;
        Call(form, "OnKeyCapture", Get<TextBox>(form, "_txtKey"), new KeyEventArgs(Keys.Control | Keys.Shift | Keys.F5));
        ((Button)form.AcceptButton).PerformClick();
        var s = Settings.Load();
        Assert.True(s.UseKey);
        Assert.False(s.AllOpen);
        Assert.Equal("Ctrl+Shift+F5", s.Hotkey);
        Assert.Equal(12, s.IntervalMinutes);
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void Job7_TheLicenseTabShowsTheTrialAndAsksTheServerForAKey()
    {
        var form = OpenSettings(Saver(StartInventor()), true);
        var summary = Get<Label>(form, "_lblLicense");
        var result = Get<Label>(form, "_lblLicenseResult");
        var activate = Get<Button>(form, "_btnActivate");
        // Passing true opens on the license tab; a fresh trial shows 100 of 100 in the normal
        // colour with Deactivate disabled.
        Assert.Equal(1, Get<TabControl>(form, "_tabs").SelectedIndex);
        Assert.Equal("Free trial: 100 of 100 automatic saves left", summary.Text);
        Assert.Equal(SystemColors.ControlText, summary.ForeColor);
        Assert.False(Get<Button>(form, "_btnDeactivate").Enabled);
        Assert.Contains(summary.Parent.Controls.OfType<Label>(), l => l.Text.Contains("This computer: " + Licensing.MachineId));

        // A key of only spaces is refused with a prompt; Pump waits until Activate is enabled
        // again before the result is read.
        Get<TextBox>(form, "_txtLicenseKey").Text = "  ";
        activate.PerformClick();
        Pump(() => activate.Enabled);
        Assert.Equal("Paste the license key first.", result.Text);

        // With the server out of reach the error shows in Firebrick, the typed key stays, the
        // license remains a trial and no license.ini is written.
        Get<TextBox>(form, "_txtLicenseKey").Text = "ABCD-1234";
        activate.PerformClick();
        Pump(() => activate.Enabled);
        Assert.StartsWith("Could not reach the license server", result.Text);
        Assert.Equal(Color.Firebrick, result.ForeColor);
        Assert.Equal("ABCD-1234", Get<TextBox>(form, "_txtLicenseKey").Text);
        Assert.Equal(LicenseKind.Trial, Licensing.Current.Kind);
        Assert.False(File.Exists(Path.Combine(Settings.Dir, "license.ini")));
    }

    [Fact]
    public void Job8_TheReviewButtonAddsTheBonusOnceThenHides()
    {
        var form = OpenSettings(Saver(StartInventor()), true);
        var review = Get<Button>(form, "_btnReview");
        Assert.True(review.Visible);

        // The review bonus adds 100 saves once (100 to 200) and hides the button; a second claim
        // gives false.
        review.PerformClick();
        Assert.Equal(200, Licensing.Current.SavesLeft);
        Assert.False(review.Visible);
        Assert.False(Licensing.ClaimReviewBonus());
        Assert.Equal(200, Licensing.Current.SavesLeft);
    }

    [Fact]
    public void Job9_OpenLogStartsNotepadOnTheLog()
    {
        // A shell script named notepad.exe, first on PATH, copies the file it receives to
        // notepad.exe.seen so the test can read what was opened; finally restores PATH.
        File.WriteAllText(Path.Combine(Folder, "notepad.exe"), "#!/bin/sh\ncp \"$1\" \"$0.seen\"\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(Folder, "notepad.exe")).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Folder + ":" + path);
        try
        {
            var saver = Saver(StartInventor());
            TrayItem(saver, "Open log").PerformClick();
            string seen = Path.Combine(Folder, "notepad.exe.seen");
            Pump(() => File.Exists(seen));
            Assert.Contains("started in Inventor", File.ReadAllText(seen));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void Job10_AStoredLicenseNotCheckedForTooLongStopsAutomaticSaving()
    {
        // A granted license last checked GraceDays plus one day ago is just past the grace period.
        Ini.Write(Path.Combine(Settings.Dir, "license.ini"), new System.Collections.Generic.Dictionary<string, string>
        {
            ["Key"] = "ABCD-1234", ["ActivationId"] = "a1", ["Status"] = "granted",
            ["LastCheck"] = DateTime.UtcNow.AddDays(-Licensing.GraceDays - 1).ToString("o")
        });
        // The tick then saves nothing, the license falls to TrialOver with the 14-day reason, and
        // the tray status and log report saving paused.
        var saver = TickOnEditedDocument();
        Assert.Equal("old", SavedText);
        Assert.Equal(LicenseKind.TrialOver, Licensing.Current.Kind);
        Assert.Contains("could not be checked online for more than 14 days", Licensing.Current.Summary);
        Assert.Equal("Trial finished — license needed", Get<ToolStripMenuItem>(saver, "_miStatus").Text);
        Assert.Contains("trial over, auto-save paused", LogText);
    }
}
