/*
 * Shows a password prompt, sends the password to Api.AdminAppLoginAsync and opens the URL it
 * returns in the shell, then closes with DialogResult.OK. Pressing Enter in the box and clicking
 * the button both lead to DoLogin. The button and box are disabled while the request is pending
 * and re-enabled afterwards unless the form is gone. Failures stay on the dialog and appear in the
 * status label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalteVio;

internal sealed class AdminLoginForm : DarkDialog
{
    private readonly TextBox _pass;
    private readonly ModernButton _login;
    private readonly Label _status;

    public AdminLoginForm()
    {
        SuspendLayout();
        Text = "Yönetici Girişi";
        ClientSize = new Size(420, 300);

        var icon = new IconBadge
        {
            Glyph = "\uE72E",
            Location = new Point(182, 22),
            Size = new Size(56, 56)
        };
        Controls.Add(icon);

        var title = MakeLabel("Yönetici Girişi", 15, true, Theme.Text, new Point(20, 88), new Size(380, 32));
        title.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(title);

        // The scheme prefix is removed from Api.BaseUrl so only the rest of the address appears in
        // the subtitle.
        var sub = MakeLabel(
            Api.BaseUrl.Replace("https://", "").Replace("http://", "") + " yönetim paneline giriş yapın.\n" +
            "Şifre sunucuda doğrulanır, uygulamada saklanmaz.",
            9, false, Theme.TextDim, new Point(20, 122), new Size(380, 40));
        sub.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(sub);

        _pass = new TextBox
        {
            UseSystemPasswordChar = true,
            BackColor = Theme.Input,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 12),
            Location = new Point(40, 174),
            Size = new Size(340, 30),
            MaxLength = 200
        };
        _pass.KeyDown += (_, e) =>
        {
            // SuppressKeyPress stops the Enter keystroke from reaching the text box, so Enter only
            // submits.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoLogin(); }
        };
        Controls.Add(_pass);

        _login = new ModernButton
        {
            Text = "Giriş yap",
            Glyph = "\uE8A7",
            Kind = ButtonKind.Primary,
            Location = new Point(40, 218),
            Size = new Size(340, 40)
        };
        _login.Click += (_, _) => DoLogin();
        Controls.Add(_login);

        _status = MakeLabel("", 9, false, Theme.Danger, new Point(20, 264), new Size(380, 26));
        _status.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(_status);

        ResumeLayout(false);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus is set once the form is visible, so typing goes straight into the password box.
        _pass.Focus();
    }

    /// <summary>
    /// As an async void handler, any exception escaping here could not be awaited, so every failure
    /// is caught below and shown in the status label.
    /// </summary>
    private async void DoLogin()
    {
        var pass = _pass.Text;
        if (pass.Length == 0)
        {
            _status.Text = "Şifre girin.";
            return;
        }
        // Disabling both inputs blocks a second submission while the first request is awaiting.
        _login.Enabled = false;
        _pass.Enabled = false;
        _status.ForeColor = Theme.TextDim;
        _status.Text = "Doğrulanıyor…";
        try
        {
            var url = await Api.AdminAppLoginAsync(pass);
            // The password text is cleared before the URL opens and the form closes.
            _pass.Text = "";
            Shell.OpenUrl(url);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (ApiException ex)
        {
            _status.ForeColor = Theme.Danger;
            _status.Text = ex.Message;
            // Selecting the rejected password lets the next keystrokes replace it.
            _pass.SelectAll();
        }
        catch (Exception ex)
        {
            _status.ForeColor = Theme.Danger;
            _status.Text = "Hata: " + ex.Message;
        }
        finally
        {
            // This skips touching the controls when the form has already been disposed by the time
            // the request finishes.
            if (!IsDisposed)
            {
                _login.Enabled = true;
                _pass.Enabled = true;
                _pass.Focus();
            }
        }
    }
}
