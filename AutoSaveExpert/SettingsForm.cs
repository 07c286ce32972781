/*
 * Builds a two-tab settings dialog for an AutoSaver. The auto-save tab is filled from
 * Settings.Load and lets the user choose timing, a simulated key chord or the host's own Save, and
 * which documents to save; OK validates and writes a new Settings back. The license tab shows
 * Licensing.Current and runs activation and deactivation on a worker thread, then updates its
 * labels on the UI thread. The captured chord in _hk is shared by key capture, display, Collect
 * and Apply. The form subscribes to Licensing.Changed when built and unsubscribes when it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutoSaveExpert
{
    /// <summary>
    /// Settings dialog with two tabs: the auto-save settings, and the license
    /// (the free trial state and activation with a license key).
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Supplies the host name for the title, runs the test save and claims the review bonus.
        /// </summary>
        private readonly AutoSaver _saver;
        /// <summary>
        /// The chord on screen; it may be null or hold a chord that is not valid, which Apply
        /// rejects in key mode.
        /// </summary>
        private Hotkey _hk;

        /// <summary>
        /// Tab 0 is auto-save and tab 1 is license; SelectTab and Apply select pages by these
        /// indexes.
        /// </summary>
        private readonly TabControl _tabs = new TabControl();

        // page 1: auto-save
        private readonly CheckBox _chkEnabled = new CheckBox();
        /// <summary>
        /// Ranges are set in BuildMain before LoadValues runs; NumericUpDown.Value throws
        /// ArgumentOutOfRangeException for a stored value outside them.
        /// </summary>
        private readonly NumericUpDown _numInterval = new NumericUpDown();
        private readonly NumericUpDown _numIdle = new NumericUpDown();
        /// <summary>
        /// _rbActive/_rbAll and _rbKey/_rbNative sit in different group boxes, so each pair
        /// excludes only its own partner.
        /// </summary>
        private readonly RadioButton _rbActive = new RadioButton();
        private readonly RadioButton _rbAll = new RadioButton();
        private readonly RadioButton _rbKey = new RadioButton();
        private readonly RadioButton _rbNative = new RadioButton();
        private readonly TextBox _txtKey = new TextBox();
        private readonly Button _btnReset = new Button();
        private readonly CheckBox _chkModified = new CheckBox();
        private readonly CheckBox _chkNotify = new CheckBox();
        private readonly Label _lblHotkeyHint = new Label();
        private readonly Label _lblTestResult = new Label();

        // page 2: license
        private readonly Label _lblLicense = new Label();
        private readonly TextBox _txtLicenseKey = new TextBox();
        private readonly Label _lblLicenseResult = new Label();
        private readonly Button _btnActivate = new Button();
        private readonly Button _btnDeactivate = new Button();
        private readonly Button _btnReview = new Button();

        public SettingsForm(AutoSaver saver)
        {
            _saver = saver;
            Text = $"AutoSave Expert — {saver.HostName}";
            Icon = Branding.MakeWindowIcon();
            Font = new Font("Segoe UI", 10F);
            // Font scaling stretches the fixed pixel bounds below to suit the 10pt font and the
            // screen DPI.
            AutoScaleMode = AutoScaleMode.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 700);

            _tabs.SetBounds(12, 12, 616, 628);
            TabPage pMain = new TabPage("Auto-save") { Padding = new Padding(8) };
            TabPage pLic = new TabPage("License") { Padding = new Padding(8) };
            _tabs.TabPages.Add(pMain);
            _tabs.TabPages.Add(pLic);
            Controls.Add(_tabs);

            // Both pages are built before LoadValues, so every control and numeric range exists
            // when the values are assigned.
            BuildMain(pMain);
            BuildLicense(pLic);

            Button apply = new Button { Text = "OK" };
            apply.SetBounds(418, 654, 100, 34);
            // The form closes only when Apply accepts the input; otherwise it stays open on the
            // key box.
            apply.Click += (s, e) => { if (Apply()) Close(); };

            Button cancel = new Button { Text = "Cancel" };
            cancel.SetBounds(528, 654, 100, 34);
            cancel.Click += (s, e) => Close();

            Label version = new Label
            {
                Text = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
                AutoSize = true,
                ForeColor = SystemColors.GrayText
            };
            version.Location = new Point(16, 662);

            Controls.AddRange(new Control[] { apply, cancel, version });
            // Enter runs the same Apply path as OK; Escape closes without saving anything.
            AcceptButton = apply;
            CancelButton = cancel;

            LoadValues();

            // Licensing.Changed is a static event, so it would keep calling this form after it
            // closed; the handler is removed on FormClosed.
            Licensing.Changed += OnLicenseChanged;
            FormClosed += (s, e) => Licensing.Changed -= OnLicenseChanged;
        }

        /// <summary>Opens the dialog on a given tab (0 = auto-save, 1 = license).</summary>
        public void SelectTab(int i)
        {
            _tabs.SelectedIndex = i;
            // Refreshes the license page so it reflects any change made since the dialog was
            // built.
            RefreshLicense();
        }

        /// <summary>
        /// Labels are fixed-size, so long texts wrap inside their bounds instead of growing.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y, int w, int h, bool gray = false)
        {
            Label l = new Label { Text = text, AutoSize = false };
            l.SetBounds(x, y, w, h);
            if (gray) l.ForeColor = SystemColors.GrayText;
            return l;
        }

        private void BuildMain(TabPage p)
        {
            _chkEnabled.Text = "Save automatically";
            _chkEnabled.SetBounds(16, 14, 540, 28);

            // -- timing ----------------------------------------------------
            GroupBox grpTime = new GroupBox { Text = "When" };
            grpTime.SetBounds(12, 50, 580, 112);
            Label l1 = MakeLabel("Save every", 16, 32, 140, 26);
            _numInterval.SetBounds(160, 29, 80, 28);
            _numInterval.Minimum = 1;
            _numInterval.Maximum = 240;
            Label l1b = MakeLabel("minutes", 250, 32, 100, 26);
            Label l2 = MakeLabel("Only after I stopped working for", 16, 70, 270, 26);
            _numIdle.SetBounds(290, 67, 80, 28);
            _numIdle.Minimum = 0;
            _numIdle.Maximum = 120;
            Label l2b = MakeLabel("seconds", 380, 70, 100, 26);
            grpTime.Controls.AddRange(new Control[] { l1, _numInterval, l1b, l2, _numIdle, l2b });

            // -- method ----------------------------------------------------
            GroupBox grpHow = new GroupBox { Text = "How to save" };
            grpHow.SetBounds(12, 172, 580, 168);

            _rbKey.Text = "Press a key combination (like you would by hand)";
            _rbKey.SetBounds(16, 28, 540, 26);
            _txtKey.SetBounds(40, 60, 200, 28);
            // KeyDown records the chord, KeyPress is swallowed so no character is typed, and
            // KeyUp/Leave redraw the stored chord, replacing a half-pressed modifier display.
            _txtKey.KeyDown += OnKeyCapture;
            _txtKey.KeyPress += (s, e) => e.Handled = true;
            _txtKey.KeyUp += (s, e) => ShowHotkey();
            _txtKey.Leave += (s, e) => ShowHotkey();
            // With shortcuts off, combinations such as Ctrl+C reach OnKeyCapture instead of acting
            // on the box's text.
            _txtKey.ShortcutsEnabled = false;
            _btnReset.Text = "Ctrl+S";
            _btnReset.SetBounds(250, 59, 84, 30);
            _btnReset.Click += (s, e) => { _hk = Hotkey.Default; ShowHotkey(); };
            _lblHotkeyHint.SetBounds(40, 94, 520, 22);
            _lblHotkeyHint.ForeColor = SystemColors.GrayText;

            _rbNative.Text = "Use the application's own Save command";
            _rbNative.SetBounds(16, 124, 540, 26);

            grpHow.Controls.AddRange(new Control[] { _rbKey, _txtKey, _btnReset, _lblHotkeyHint, _rbNative });
            // Checking either radio button of a pair changes _rbKey, so this single handler
            // follows both key and native choices.
            _rbKey.CheckedChanged += (s, e) => UpdateEnabled();

            // -- target ----------------------------------------------------
            GroupBox grpTarget = new GroupBox { Text = "What to save" };
            grpTarget.SetBounds(12, 350, 580, 100);
            _rbActive.Text = "Only the document (tab) I am working in";
            _rbActive.SetBounds(16, 28, 540, 26);
            _rbAll.Text = "All open documents  (works with \"application's own Save command\")";
            _rbAll.SetBounds(16, 60, 548, 26);
            grpTarget.Controls.AddRange(new Control[] { _rbActive, _rbAll });
            _rbAll.CheckedChanged += (s, e) => UpdateEnabled();

            _chkModified.Text = "Only when there are unsaved changes";
            _chkModified.SetBounds(16, 460, 560, 26);

            _chkNotify.Text = "Show a small notification after each save";
            _chkNotify.SetBounds(16, 490, 560, 26);

            Button test = new Button { Text = "Save now (test)" };
            test.SetBounds(16, 522, 160, 34);
            // Collect(false) keeps an invalid chord so SaveNow can report it; the result is only
            // shown, and nothing is written to the settings.
            test.Click += (s, e) => { _lblTestResult.Text = _saver.SaveNow(Collect(false)); };
            _lblTestResult.SetBounds(188, 528, 410, 26);
            _lblTestResult.ForeColor = SystemColors.GrayText;

            p.Controls.AddRange(new Control[]
            {
                _chkEnabled, grpTime, grpHow, grpTarget,
                _chkModified, _chkNotify, test, _lblTestResult
            });
        }

        /// <summary>
        /// Greys out options that the chosen method cannot use, and sets the hint
        /// that goes with the selection.
        /// </summary>
        private void UpdateEnabled()
        {
            // Simulating a key reaches only the active document, so key mode disables "All" and
            // moves an existing "All" choice to "Active". Example: native + all, then key is
            // picked → _rbAll is disabled and _rbActive becomes checked.
            bool keyMode = _rbKey.Checked;

            _txtKey.Enabled = keyMode;
            _btnReset.Enabled = keyMode;
            _rbAll.Enabled = !keyMode;
            _rbActive.Enabled = true;
            if (keyMode && _rbAll.Checked) _rbActive.Checked = true;

            if (keyMode)
                _lblHotkeyHint.Text = (_hk != null && !_hk.IsValid)
                    ? "Add Ctrl or Alt, or use an F-key."
                    : "Click the box and press the combination you want.";
            else
                _lblHotkeyHint.Text = "";
        }

        /// <summary>
        /// SuppressKeyPress keeps the key out of the text box; the chord is stored only once a
        /// non-modifier key arrives.
        /// </summary>
        private void OnKeyCapture(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            Hotkey captured = Hotkey.FromKeyData(e.KeyData);

            // A lone modifier shows the chord so far followed by "+…" without changing _hk;
            // releasing the key restores the stored chord.
            if (Hotkey.IsModifier(e.KeyCode))
            {
                _txtKey.Text = captured + "+…";
                return;
            }
            // Tab is not accepted as a chord and leaves the stored one untouched.
            if (e.KeyCode == Keys.Tab)
                return;

            _hk = captured;
            ShowHotkey();
        }

        private void ShowHotkey()
        {
            _txtKey.Text = _hk == null ? "" : _hk.ToString();
            // A red hint marks a chord that is not valid; UpdateEnabled then picks the hint text.
            _lblHotkeyHint.ForeColor = (_hk != null && !_hk.IsValid) ? Color.Firebrick : SystemColors.GrayText;
            UpdateEnabled();
        }

        /// <summary>
        /// _hk is assigned before the radio buttons because checking them fires UpdateEnabled,
        /// which reads _hk for the hint.
        /// </summary>
        private void LoadValues()
        {
            Settings s = Settings.Load();
            _chkEnabled.Checked = s.Enabled;
            _numInterval.Value = s.IntervalMinutes;
            _numIdle.Value = s.IdleSeconds;
            _hk = s.GetHotkey();
            _rbKey.Checked = s.UseKey;
            _rbNative.Checked = !s.UseKey;
            // "All" is restored only in native mode. Example: UseKey true and AllOpen true →
            // _rbAll stays clear and _rbActive is checked.
            _rbAll.Checked = s.AllOpen && !s.UseKey;
            _rbActive.Checked = !_rbAll.Checked;
            _chkModified.Checked = s.OnlyIfModified;
            _chkNotify.Checked = s.ShowNotification;
            ShowHotkey();
            RefreshLicense();
        }

        /// <summary>
        /// Without validate (Save now (test)) the chord on screen is kept even when it is not valid,
        /// so that SaveNow reports it; Apply validates before it collects.
        /// </summary>
        private Settings Collect(bool validate)
        {
            // When validating, a null or invalid chord is stored as "Ctrl+S". Example: an invalid
            // chord in native mode is saved as "Ctrl+S"; in a test save its own text is kept.
            return new Settings
            {
                Enabled = _chkEnabled.Checked,
                IntervalMinutes = (int)_numInterval.Value,
                IdleSeconds = (int)_numIdle.Value,
                Hotkey = (_hk != null && (_hk.IsValid || !validate)) ? _hk.ToString() : "Ctrl+S",
                UseKey = _rbKey.Checked,
                AllOpen = _rbAll.Checked && !_rbKey.Checked, // "all" is meaningless when simulating a key
                OnlyIfModified = _chkModified.Checked,
                ShowNotification = _chkNotify.Checked
            };
        }

        /// <summary>
        /// Only key mode demands a valid chord; in native mode Collect(true) quietly replaces an
        /// invalid one.
        /// </summary>
        private bool Apply()
        {
            if (_rbKey.Checked && (_hk == null || !_hk.IsValid))
            {
                MessageBox.Show(this, "Choose a valid key combination (Ctrl/Alt + key, or an F-key).",
                    "AutoSave Expert", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _tabs.SelectedIndex = 0;
                _txtKey.Focus();
                return false;
            }
            // Settings are written only here, so Cancel or closing the window discards every
            // change.
            Collect(true).Save();
            return true;
        }

        // -------------------------------------------------------------------
        // License page.
        // -------------------------------------------------------------------

        private void BuildLicense(TabPage p)
        {
            // 64 pixels high so a multi-line summary fits under the bold font.
            _lblLicense.SetBounds(16, 16, 570, 64);
            _lblLicense.Font = new Font(Font, FontStyle.Bold);

            Label price = MakeLabel("Price:  " + Licensing.PriceText, 16, 88, 570, 26);

            Button buy = new Button { Text = "Buy a license…" };
            buy.SetBounds(16, 122, 180, 36);
            buy.Click += (s, e) => Licensing.OpenBuyPage();

            _btnReview.Text = "Leave a review → +" + Licensing.ReviewBonusSaves + " free saves";
            _btnReview.SetBounds(210, 122, 280, 36);
            // Refreshes after claiming so the summary and the review button's visibility follow
            // the new license state.
            _btnReview.Click += (s, e) => { _saver.ClaimReview(); RefreshLicense(); };

            Label keyLbl = MakeLabel("I already have a license key:", 16, 186, 570, 26);
            _txtLicenseKey.SetBounds(16, 214, 566, 30);

            _btnActivate.Text = "Activate on this computer";
            _btnActivate.SetBounds(16, 254, 230, 36);
            _btnActivate.Click += (s, e) => DoActivate();

            _btnDeactivate.Text = "Deactivate";
            _btnDeactivate.SetBounds(256, 254, 130, 36);
            _btnDeactivate.Click += (s, e) => DoDeactivate();

            _lblLicenseResult.SetBounds(16, 300, 566, 56);

            // Shows the id the license is bound to, so the user can tell which computer holds it.
            Label note = MakeLabel("This computer: " + Licensing.MachineId +
                "\nA license works on one computer at a time. To move it, press Deactivate here, "
                + "then activate it on the other computer.",
                16, 440, 566, 60, true);

            p.Controls.AddRange(new Control[]
            {
                _lblLicense, price, buy, _btnReview, keyLbl, _txtLicenseKey,
                _btnActivate, _btnDeactivate, _lblLicenseResult, note
            });
        }

        /// <summary>
        /// Colours the summary by kind: red for TrialOver, green for Licensed, default for Trial;
        /// Deactivate is enabled only while Licensed.
        /// </summary>
        private void RefreshLicense()
        {
            LicenseInfo info = Licensing.Current;
            _lblLicense.Text = info.Summary;
            _lblLicense.ForeColor =
                info.Kind == LicenseKind.TrialOver ? Color.Firebrick :
                info.Kind == LicenseKind.Licensed ? Color.SeaGreen :
                SystemColors.ControlText;

            _btnDeactivate.Enabled = info.Kind == LicenseKind.Licensed;
            _btnReview.Visible = Licensing.ReviewBonusAvailable;
        }

        /// <summary>The license changed in the background — refresh the page on the UI thread.</summary>
        private void OnLicenseChanged()
        {
            // BeginInvoke needs a window handle; the catch covers a form disposed between the
            // check and the call.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(RefreshLicense)); } catch { /* window already gone */ }
        }

        /// <summary>
        /// The key is read on the UI thread before the worker starts, and the button stays disabled
        /// so a second activation cannot overlap.
        /// </summary>
        private async void DoActivate()
        {
            string key = _txtLicenseKey.Text;
            _btnActivate.Enabled = false;
            _lblLicenseResult.ForeColor = SystemColors.GrayText;
            _lblLicenseResult.Text = "Checking the key…";

            // Activate runs off the UI thread so the dialog stays responsive; the await resumes on
            // the UI thread, where the labels are set.
            var result = await System.Threading.Tasks.Task.Run(() =>
            {
                bool ok;
                string m = Licensing.Activate(key, out ok);
                // An out parameter cannot leave the lambda, so the message and the success flag
                // travel back as a tuple.
                return new Tuple<string, bool>(m, ok);
            });

            // The dialog may have been closed while the key was being checked; its controls are
            // then gone and are left alone.
            if (IsDisposed) return;
            _btnActivate.Enabled = true;
            _lblLicenseResult.ForeColor = result.Item2 ? Color.SeaGreen : Color.Firebrick;
            _lblLicenseResult.Text = result.Item1;
            // A successful key is cleared; a failed one stays in the box so it can be corrected.
            if (result.Item2) _txtLicenseKey.Clear();
            RefreshLicense();
        }

        private async void DoDeactivate()
        {
            DialogResult r = MessageBox.Show(this,
                "Remove the license from this computer so it can be used on another one?",
                "AutoSave Expert", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;

            // Only Deactivate is disabled here; RefreshLicense re-enables it if the license is
            // still active afterwards.
            _btnDeactivate.Enabled = false;
            string msg = await System.Threading.Tasks.Task.Run(() => Licensing.Deactivate());
            // Skips the update when the dialog closed while deactivation was running.
            if (IsDisposed) return;
            _lblLicenseResult.ForeColor = SystemColors.GrayText;
            _lblLicenseResult.Text = msg;
            RefreshLicense();
        }
    }
}
