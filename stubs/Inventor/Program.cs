// Stand-in for the Inventor program: `Inventor.exe MANIFEST [FILE…]` opens each FILE as a
// document, shows a main window with a tab per document and a Tools strip for the add-ins'
// ribbon buttons, and loads the add-in that MANIFEST names, as Inventor loads an .addin file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Inventor;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Application(args.Skip(1));
        LoadAddIn(app, args[0]);
        System.Windows.Forms.Application.Run(app.Frame);
    }

    /// <summary>Creates the manifest's ClassId from its Assembly, activates it, and deactivates it
    /// when the main window closes.</summary>
    public static ApplicationAddInServer LoadAddIn(Application app, string manifest)
    {
        var addin = XElement.Load(manifest);
        string dir = Path.GetDirectoryName(Path.GetFullPath(manifest));
        var assembly = Assembly.LoadFrom(Path.Combine(dir, (string)addin.Element("Assembly")));
        var classId = new Guid((string)addin.Element("ClassId"));
        var type = assembly.GetTypes().First(t => t.IsDefined(typeof(GuidAttribute), false) && t.GUID == classId);
        var server = (ApplicationAddInServer)Activator.CreateInstance(type);
        server.Activate(new ApplicationAddInSite(app), true);
        app.Frame.FormClosed += (s, e) => server.Deactivate();
        return server;
    }
}

public sealed class MainFrame : Form
{
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);

    private readonly HashSet<ButtonDefinition> _placed = new HashSet<ButtonDefinition>();
    public readonly TabControl Tabs = new TabControl { Dock = DockStyle.Fill };
    public readonly ToolStrip Tools = new ToolStrip();

    internal MainFrame(IEnumerable<Document> documents)
    {
        Text = "Inventor (stand-in)";
        ClientSize = new System.Drawing.Size(800, 500);
        foreach (var doc in documents)
        {
            var box = new TextBox { Multiline = true, Dock = DockStyle.Fill, Text = doc.Text };
            box.TextChanged += (s, e) => { doc.Text = box.Text; doc.Dirty = true; };
            var page = new TabPage(doc.DisplayName) { Tag = doc };
            page.Controls.Add(box);
            Tabs.TabPages.Add(page);
        }
        Tools.Items.Add(new ToolStripLabel("Tools:"));
        Controls.Add(Tabs);
        Controls.Add(Tools);
        // Windows records the foreground window when a new main window shows and when the user
        // activates it (which needs a window manager under X).
        Shown += (s, e) => SetForegroundWindow(Handle);
        Activated += (s, e) => SetForegroundWindow(Handle);
    }

    /// <summary>Shows a ribbon button on the Tools strip, once per button definition.</summary>
    internal void Place(ButtonDefinition definition)
    {
        if (!_placed.Add(definition)) return;
        var button = new ToolStripButton(definition.DisplayName) { ToolTipText = definition.ToolTipText };
        button.Click += (s, e) => definition.Execute();
        Tools.Items.Add(button);
    }
}
