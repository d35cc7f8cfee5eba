/*
 * Supporting pieces for the dialogs: a text box that records a key combination into a
 * HotkeySetting, a dark colour table and renderer for ToolStrip menus, and the base class for dark
 * dialogs. HotkeyBox stores the combination only through Set, which updates the text and raises
 * ValueChanged. Pressing a modifier alone shows pending text without changing the value. Key
 * release and leaving the box restore the stored text. DarkDialog supplies window defaults, Native
 * window styling once a handle exists, and a label factory used by subclasses such as the login
 * form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Text;

namespace RalteVio;

/// <summary>Styled single-line hotkey recorder box (same design as the rest of the panel).</summary>
internal class HotkeyBox : TextBox
{
    /// <summary>
    /// _value is never null, because the Value setter replaces null with an empty HotkeySetting.
    /// </summary>
    private HotkeySetting _value = new();

    public HotkeySetting Value
    {
        get => _value;
        // Assigning Value programmatically does not raise ValueChanged; only key input through Set
        // does.
        set { _value = value ?? new HotkeySetting(); Text = _value.ToString(); }
    }

    public event EventHandler? ValueChanged;

    public HotkeyBox()
    {
        // ReadOnly keeps typed characters out of the box, and ShortcutsEnabled = false turns off
        // the built-in editing shortcuts.
        ReadOnly = true;
        BackColor = Theme.Input;
        ForeColor = Theme.Text;
        BorderStyle = BorderStyle.FixedSingle;
        TextAlign = HorizontalAlignment.Center;
        Cursor = Cursors.Hand;
        ShortcutsEnabled = false;
        Text = _value.ToString();
    }

    private void Set(HotkeySetting h)
    {
        _value = h;
        Text = h.ToString();
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every key but Tab, including arrows and Enter, reaches OnKeyDown instead of being used for
    /// navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => (keyData & Keys.KeyCode) != Keys.Tab;

    /// <summary>
    /// Only Tab is handed to the base command processing. Every other key returns false, so it
    /// reaches OnKeyDown as a plain keystroke instead of acting as a shortcut.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        => (keyData & Keys.KeyCode) == Keys.Tab && base.ProcessCmdKey(ref msg, keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Marking the key handled and suppressing KeyPress stops the box from reacting to it any
        // further.
        e.Handled = true;
        e.SuppressKeyPress = true;
        var code = e.KeyCode;
        // A modifier on its own only shows a pending prompt such as "Ctrl + ..." and leaves _value
        // unchanged.
        if (code is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin)
        {
            // The Win state is read through Native.IsWinKeyDown because KeyEventArgs carries no
            // Win flag.
            var partial = new HotkeySetting { Key = 0, Ctrl = e.Control, Shift = e.Shift, Alt = e.Alt, Win = Native.IsWinKeyDown() };
            Text = partial.ModifierText() + " + ...";
            return;
        }
        // Backspace, Delete or Escape with no modifiers clears the hotkey. With a modifier held,
        // they are recorded like any other key.
        if ((code == Keys.Back || code == Keys.Delete || code == Keys.Escape) && e.Modifiers == Keys.None)
        {
            Set(new HotkeySetting());
            return;
        }
        // Tab is never recorded, so it stays free for focus movement.
        if (code == Keys.Tab) return;
        Set(new HotkeySetting
        {
            Key = code,
            Ctrl = e.Control,
            Shift = e.Shift,
            Alt = e.Alt,
            Win = Native.IsWinKeyDown()
        });
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        e.Handled = true;
        if (e.KeyCode == Keys.PrintScreen)
        {
            // PrintScreen often swallows the matching KeyDown at WinForms level; finalize on release.
            Set(new HotkeySetting
            {
                Key = Keys.PrintScreen,
                Ctrl = e.Control,
                Shift = e.Shift,
                Alt = e.Alt,
                Win = Native.IsWinKeyDown()
            });
        }
        else if (Text.EndsWith("..."))
        {
            // Releasing keys without ever pressing a main key drops the pending prompt and shows
            // the stored value again.
            Text = _value.ToString();
        }
    }

    protected override void OnLeave(EventArgs e)
    {
        // Leaving the box discards any pending prompt.
        Text = _value.ToString();
        base.OnLeave(e);
    }
}

/// <summary>Dark-themed context menu rendering.</summary>
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Turning off RoundedEdges gives the menus square corners.
    /// </summary>
    public DarkMenuRenderer() : base(new DarkColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Text colour follows Enabled, so disabled items are dimmed.
        e.TextColor = e.Item.Enabled ? Theme.Text : Theme.TextDim;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.TextDim;
        base.OnRenderArrow(e);
    }

    /// <summary>
    /// Each gradient starts and ends on the same colour, so menu surfaces and highlights paint flat
    /// in Theme colours.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Theme.Card;
        public override Color ImageMarginGradientBegin => Theme.Card;
        public override Color ImageMarginGradientMiddle => Theme.Card;
        public override Color ImageMarginGradientEnd => Theme.Card;
        public override Color MenuBorder => Theme.Border;
        public override Color MenuItemBorder => Color.FromArgb(70, Theme.Accent);
        public override Color MenuItemSelected => Theme.CardHover;
        public override Color MenuItemSelectedGradientBegin => Theme.CardHover;
        public override Color MenuItemSelectedGradientEnd => Theme.CardHover;
        public override Color MenuItemPressedGradientBegin => Theme.CardHover;
        public override Color MenuItemPressedGradientEnd => Theme.CardHover;
        public override Color SeparatorDark => Theme.Border;
        public override Color SeparatorLight => Theme.Card;
        public override Color CheckBackground => Theme.CardHover;
        public override Color CheckSelectedBackground => Theme.CardHover;
    }
}

/// <summary>Base class for dark, modern dialog windows.</summary>
internal class DarkDialog : Form
{
    public DarkDialog()
    {
        // DPI scaling from a 96-DPI design base lets subclasses lay out in fixed pixel
        // coordinates.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        // A fixed border with no maximize or minimize box keeps dialogs at their designed size.
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 9.75F);
        Icon = Program.AppIcon;
        // Pin above other windows so a dialog opened from a tray
        // notification balloon (global focus theft) is not buried behind apps.
        TopMost = true;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Native.StyleWindow needs the window handle, so it runs here after the base creates it,
        // and again whenever the handle is recreated.
        Native.StyleWindow(Handle, true);
    }

    /// <summary>
    /// AutoSize is off so the label keeps the given size, which TextAlign needs to centre text
    /// inside a fixed box. The transparent background lets the form colour show through.
    /// </summary>
    protected static Label MakeLabel(string text, float size, bool bold, Color color, Point loc, Size sz) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = color,
        BackColor = Color.Transparent,
        Location = loc,
        Size = sz,
        AutoSize = false
    };
}
