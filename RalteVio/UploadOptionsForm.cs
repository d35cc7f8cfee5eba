/*
 * Modal dialog that asks how long an upload should live and whether it should be password
 * protected. The expiry list starts at the saved default, and the password box is enabled only
 * while the toggle is on. Either Upload or Enter in the password box goes through Submit. Submit
 * closes the dialog with OK only when the protection choice is complete. The caller reads
 * ExpiryValue and Password after the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalteVio;

internal sealed class UploadOptionsForm : DarkDialog
{
    private readonly ComboBox _expiry;
    private readonly ToggleSwitch _usePass;
    private readonly TextBox _pass;

    /// <summary>
    /// Falls back to "never" when the selected entry is not a ComboItem or nothing is selected.
    /// </summary>
    public string ExpiryValue => (_expiry.SelectedItem as ComboItem)?.Value ?? "never";
    /// <summary>
    /// Null means no protection. The text is returned only while the toggle is on, so text typed
    /// before switching the toggle off is ignored.
    /// </summary>
    public string? Password => _usePass.Checked ? _pass.Text : null;

    public UploadOptionsForm()
    {
        SuspendLayout();
        Text = "Yükleme seçenekleri";
        ClientSize = new Size(420, 290);

        Controls.Add(MakeLabel("Yükleme seçenekleri", 14f, true, Theme.Text, new Point(24, 18), new Size(370, 30)));
        Controls.Add(MakeLabel("Görselin ne zaman silineceğini ve şifre korumasını seçin.", 9f, false, Theme.TextDim, new Point(24, 50), new Size(370, 22)));

        Controls.Add(MakeLabel("Silinme zamanı", 9.5f, true, Theme.Text, new Point(24, 86), new Size(200, 22)));
        _expiry = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Input, ForeColor = Theme.Text,
            Location = new Point(24, 110), Size = new Size(372, 28)
        };
        _expiry.Items.AddRange(Expiry.Options);
        // Preselects the entry that matches the stored default expiry.
        _expiry.SelectedIndex = Expiry.IndexOf(SettingsStore.Current.DefaultExpiry);
        Controls.Add(_expiry);

        Controls.Add(MakeLabel("Şifre ile koru", 9.5f, true, Theme.Text, new Point(24, 152), new Size(200, 22)));
        _usePass = new ToggleSwitch { Location = new Point(352, 150) };
        Controls.Add(_usePass);

        _pass = new TextBox
        {
            UseSystemPasswordChar = true,
            BackColor = Theme.Input,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 11f),
            Location = new Point(24, 180),
            Size = new Size(372, 28),
            Enabled = false,
            MaxLength = 100
        };
        // The box starts disabled. It is enabled and given focus only while the toggle is on.
        _usePass.CheckedChanged += (_, _) =>
        {
            _pass.Enabled = _usePass.Checked;
            if (_usePass.Checked) _pass.Focus();
        };
        Controls.Add(_pass);

        var cancel = new ModernButton { Text = "İptal", Location = new Point(196, 232), Size = new Size(96, 38) };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        var ok = new ModernButton { Text = "Yükle", Glyph = "\uE898", Kind = ButtonKind.Primary, Location = new Point(300, 232), Size = new Size(96, 38) };
        ok.Click += (_, _) => Submit();
        // Enter submits just like the Upload button. SuppressKeyPress stops the key from reaching
        // the text box.
        _pass.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Submit(); } };

        Controls.Add(cancel);
        Controls.Add(ok);
        ResumeLayout(false);
    }

    private void Submit()
    {
        // With protection on, an empty password keeps the dialog open and sends focus back to the
        // box. Any non-empty text is accepted.
        if (_usePass.Checked && _pass.Text.Length < 1)
        {
            _pass.Focus();
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
