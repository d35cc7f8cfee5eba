using System.Drawing;

namespace RalteVio;

/// <summary>The app logo: the gradient badge with the capture glyph.</summary>
internal sealed class LogoView : IconBadge
{
    public LogoView() { Glyph = "\uE722"; }
}

/// <summary>The side bar's header: the logo and the app's name beside it.</summary>
internal sealed class LogoHeader : Control
{
    public LogoHeader()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Controls.Add(new LogoView { Location = new Point(0, 6), Size = new Size(40, 40) });
        Controls.Add(new Label
        {
            Text = "RalteVio",
            Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            ForeColor = Theme.Text,
            BackColor = Color.Transparent,
            AutoSize = false,
            Location = new Point(50, 0),
            Size = new Size(144, 52),
            TextAlign = ContentAlignment.MiddleLeft,
        });
    }
}
