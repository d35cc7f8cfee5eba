/*
 * Holds a capture's chosen action, the captured bitmap and the screen rectangle it came from.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace RalteVio;

sealed class CaptureResult
{
    public CaptureAction Action;
    public Bitmap Image = null!;
    public Rectangle ScreenRegion;
}
