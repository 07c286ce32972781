// Stand-in for Autodesk Inventor's API (namespace Inventor): only the members that the
// AutoSaveExpert add-in calls. Documents are text files; the ribbon's buttons are shown on the
// Tools strip of the stand-in's main window (Program.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Inventor;

public interface ApplicationAddInServer
{
    void Activate(ApplicationAddInSite addInSiteObject, bool firstTime);
    void Deactivate();
    void ExecuteCommand(int commandID);
    object Automation { get; }
}

public sealed class ApplicationAddInSite
{
    internal ApplicationAddInSite(Application app) { Application = app; }
    public Application Application { get; }
}

public sealed class Application
{
    /// <summary>Opens each file as a document and makes the main window.</summary>
    public Application(IEnumerable<string> files)
    {
        Documents = files.Select(f => new Document(f)).ToList();
        Frame = new MainFrame(Documents);
        UserInterfaceManager = new UserInterfaceManager(Frame.Place);
    }

    public MainFrame Frame { get; }
    public SoftwareVersion SoftwareVersion { get; } = new SoftwareVersion();
    public int MainFrameHWND => Frame.Handle.ToInt32();
    public Document ActiveDocument => Frame.Tabs.SelectedTab?.Tag as Document;
    public List<Document> Documents { get; }
    public CommandManager CommandManager { get; } = new CommandManager();
    public UserInterfaceManager UserInterfaceManager { get; }
}

public sealed class SoftwareVersion
{
    public string DisplayVersion => "2026 (stand-in)";
}

public sealed class Document
{
    internal string Text = "";

    /// <summary>An existing file is read; any other path is a new document that was never saved.</summary>
    internal Document(string path)
    {
        DisplayName = Path.GetFileName(path);
        if (!File.Exists(path)) return;
        FullFileName = Path.GetFullPath(path);
        Text = File.ReadAllText(path);
    }

    public string FullFileName { get; } = "";
    public string DisplayName { get; }
    public bool Dirty { get; set; }

    public void Save()
    {
        File.WriteAllText(FullFileName, Text);
        Dirty = false;
    }

    /// <summary>
    /// Both arguments are ignored here and only this document is written, unlike Inventor, where
    /// saveDependents also saves the documents this one references.
    /// </summary>
    public void Save2(bool saveDependents, object documentsToSave) => Save();
}

public sealed class NameValueMap { }

public enum CommandTypesEnum { kNonShapeEditCmdType }

public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);

public sealed class ButtonDefinition
{
    internal ButtonDefinition(string displayName, string toolTipText)
    {
        DisplayName = displayName;
        ToolTipText = toolTipText;
    }

    public string DisplayName { get; }
    public string ToolTipText { get; }
    public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;
    internal void Execute() => OnExecute?.Invoke(new NameValueMap());
}

public sealed class CommandManager
{
    public ControlDefinitions ControlDefinitions { get; } = new ControlDefinitions();
}

public sealed class ControlDefinitions
{
    /// <summary>
    /// Only the display name and tooltip are kept and nothing is registered under the internal
    /// name, unlike Inventor, whose ControlDefinitions holds each definition by its internal name.
    /// </summary>
    public ButtonDefinition AddButtonDefinition(string displayName, string internalName, CommandTypesEnum classification,
        object clientId, string descriptionText, string toolTipText, object standardIcon, object largeIcon)
        => new ButtonDefinition(displayName, toolTipText);
}

/// <summary>The ribbons of each document kind, each with its Tools tab.</summary>
public sealed class UserInterfaceManager
{
    internal UserInterfaceManager(Action<ButtonDefinition> place)
    {
        foreach (string name in new[] { "ZeroDoc", "Part", "Assembly", "Drawing" })
            Ribbons[name] = new Ribbon(place);
    }

    public Dictionary<string, Ribbon> Ribbons { get; } = new Dictionary<string, Ribbon>();
}

public sealed class Ribbon
{
    internal Ribbon(Action<ButtonDefinition> place) { RibbonTabs["id_TabTools"] = new RibbonTab(place); }
    public Dictionary<string, RibbonTab> RibbonTabs { get; } = new Dictionary<string, RibbonTab>();
}

public sealed class RibbonTab
{
    internal RibbonTab(Action<ButtonDefinition> place) { RibbonPanels = new RibbonPanels(place); }
    public RibbonPanels RibbonPanels { get; }
}

public sealed class RibbonPanels
{
    private readonly Action<ButtonDefinition> _place;
    internal RibbonPanels(Action<ButtonDefinition> place) { _place = place; }
    /// <summary>
    /// The names are ignored and each call gives a new panel that puts its buttons on the one Tools
    /// strip, while Inventor adds a named panel to this tab.
    /// </summary>
    public RibbonPanel Add(string displayName, string internalName, string clientId) => new RibbonPanel(_place);
}

public sealed class RibbonPanel
{
    internal RibbonPanel(Action<ButtonDefinition> place) { CommandControls = new CommandControls(place); }
    public CommandControls CommandControls { get; }
}

public sealed class CommandControls
{
    private readonly Action<ButtonDefinition> _place;
    internal CommandControls(Action<ButtonDefinition> place) { _place = place; }
    public void AddButton(ButtonDefinition definition, bool useLargeIcon) => _place(definition);
}
