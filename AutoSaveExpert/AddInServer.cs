using System;

namespace AutoSaveExpert;

public partial class AddInServer
{
    // The panel on the Tools tab of every ribbon, where InvHost.FindHint sends the user.
    private void AddButton()
    {
        object small = null, large = null;
        // There is no COM under Mono, so ToPicture throws there; the button is then made without icons.
        try
        {
            small = PictureConverter.ToPicture(Branding.MakeIcon(16));
            large = PictureConverter.ToPicture(Branding.MakeIcon(32));
        }
        catch (Exception ex) { Log.Write("button icons unavailable: " + ex.Message); }

        _button = _app.CommandManager.ControlDefinitions.AddButtonDefinition("AutoSave Expert", ButtonId,
            Inventor.CommandTypesEnum.kNonShapeEditCmdType, ClientId, "Automatic saving settings",
            "AutoSave Expert: automatic saving settings and license", small, large);
        _button.OnExecute += OnButton;
        foreach (string ribbon in new[] { "ZeroDoc", "Part", "Assembly", "Drawing" })
            _app.UserInterfaceManager.Ribbons[ribbon].RibbonTabs["id_TabTools"].RibbonPanels
                .Add("AutoSave Expert", PanelId, ClientId).CommandControls.AddButton(_button, true);
    }

    public void Deactivate()
    {
        // Removes the tray icon, stops the timer and logs "stopped in …".
        _saver?.Dispose();
        _saver = null;
    }
}
