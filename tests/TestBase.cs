using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using AutoSaveExpert;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoSaveExpert.Tests;

/// <summary>Each test starts with no settings, license, trial record or log, and never reaches a
/// license server: its requests go to a closed port on this machine.</summary>
public abstract class TestBase : IDisposable
{
    private readonly List<Action> _cleanup = new List<Action>();
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ase-" + Guid.NewGuid().ToString("N"));

    protected TestBase()
    {
        if (Directory.Exists(Settings.Dir)) Directory.Delete(Settings.Dir, true);
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AutoSaveExpert", "state.dat"));
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\AutoSaveExpert", true)) k?.DeleteValue("t", false);
        SetStatic("_info", null);
        SetStatic("_stored", null);
        SetStatic("_http", new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:9"), UseProxy = true }));
        Directory.CreateDirectory(Folder);
    }

    public void Dispose()
    {
        for (int i = _cleanup.Count - 1; i >= 0; i--) _cleanup[i]();
        Directory.Delete(Folder, true);
    }

    private static void SetStatic(string field, object value) =>
        typeof(Licensing).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    internal static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    internal static object Call(object o, string method, params object[] args) =>
        o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

    /// <summary>A file in this test's folder with the given text, or only its path when text is null.</summary>
    protected string Doc(string name, string text)
    {
        string p = Path.Combine(Folder, name);
        if (text != null) File.WriteAllText(p, text);
        return p;
    }

    /// <summary>The stand-in Inventor with these files open.</summary>
    protected Inventor.Application StartInventor(params string[] files)
    {
        var app = new Inventor.Application(files);
        _cleanup.Add(app.Frame.Dispose);
        return app;
    }

    /// <summary>The add-in, loaded through its manifest as the stand-in Inventor loads it.</summary>
    protected Inventor.ApplicationAddInServer LoadAddIn(Inventor.Application app)
    {
        var server = global::Inventor.Program.LoadAddIn(app, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoSaveExpert.addin"));
        _cleanup.Add(server.Deactivate);
        return server;
    }

    internal AutoSaver Saver(Inventor.Application app)
    {
        var saver = new AutoSaver(new InvHost(app));
        _cleanup.Add(saver.Dispose);
        return saver;
    }

    /// <summary>Edits a document as the user does, in its tab.</summary>
    protected static void Edit(Inventor.Application app, int tab, string text) =>
        app.Frame.Tabs.TabPages[tab].Controls[0].Text = text;

    /// <summary>Runs the automatic save's timer tick as if the interval had passed.</summary>
    internal static void TickAfterInterval(AutoSaver saver)
    {
        saver.GetType().GetField("_last", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(saver, DateTime.Now.AddHours(-5));
        Call(saver, "Tick", null, EventArgs.Empty);
    }

    /// <summary>Edits a.ipt from "old" to "new" and ticks once the interval has passed, saving
    /// through Inventor's Save.</summary>
    internal AutoSaver TickOnEditedDocument(bool enabled = true)
    {
        new Settings { Enabled = enabled, UseKey = false, IdleSeconds = 0 }.Save();
        var app = StartInventor(Doc("a.ipt", "old"));
        var saver = Saver(app);
        Edit(app, 0, "new");
        TickAfterInterval(saver);
        return saver;
    }

    protected string SavedText => File.ReadAllText(Path.Combine(Folder, "a.ipt"));

    internal static ToolStripMenuItem TrayItem(AutoSaver saver, string text) =>
        Get<NotifyIcon>(saver, "_tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

    /// <summary>Opens the settings window from the tray's Settings… or License… item.</summary>
    internal static SettingsForm OpenSettings(AutoSaver saver, bool licenseTab)
    {
        TrayItem(saver, licenseTab ? "License…" : "Settings…").PerformClick();
        return System.Windows.Forms.Application.OpenForms.OfType<SettingsForm>().Single();
    }

    /// <summary>Lets the window's messages and awaited work run until done() or 20 s.</summary>
    protected static void Pump(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < until) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
    }

    protected static string LogText => File.Exists(Log.FilePath) ? File.ReadAllText(Log.FilePath) : "";
}
