using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace RalteVio;

internal static class ImageUtil
{
    /// <summary>PNG bytes.</summary>
    public static byte[] ToPng(Bitmap b)
    {
        using var ms = new MemoryStream();
        b.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>JPEG bytes at the given quality.</summary>
    public static byte[] ToJpeg(Bitmap b, int quality)
    {
        // Throws if no JPEG encoder is installed.
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
        // Copies into a 24-bit white canvas so transparent pixels become white instead of
        // undefined colors.
        using var flat = new Bitmap(b.Width, b.Height, PixelFormat.Format24bppRgb);
        // A fixed 96 DPI keeps saved files independent of the source's resolution metadata.
        flat.SetResolution(96, 96);
        using (var g = Graphics.FromImage(flat))
        {
            g.Clear(Color.White);   // JPEG has no alpha - flatten onto white
            g.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height), new Rectangle(0, 0, b.Width, b.Height), GraphicsUnit.Pixel);
        }
        using var ms = new MemoryStream();
        flat.Save(ms, codec, ep);
        return ms.ToArray();
    }

    /// <summary>Saves a Bitmap to disk; chooses the format by extension.
    /// Creates the directory when missing.</summary>
    public static void Save(Bitmap b, string path, int jpegQuality)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Any extension other than .jpg or .jpeg is saved as PNG bytes, whatever the extension
        // says.
        var bytes = ext is ".jpg" or ".jpeg" ? ToJpeg(b, jpegQuality) : ToPng(b);
        // A bare file name has an empty directory part, so "." is used and the call creates nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(path) is { Length: > 0 } dir ? dir : ".");
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>A thumbnail that fits inside the given box.</summary>
    public static Bitmap Thumb(Bitmap b, int maxW = 320, int maxH = 200)
    {
        // Scale that fits both limits, capped at 1 so small images are never enlarged; e.g.
        // 1920x1080 in 320x200 gives 0.1667, a 320x180 thumbnail.
        float s = Math.Min((float)maxW / b.Width, (float)maxH / b.Height);
        if (s > 1) s = 1;
        // At least one pixel per side, so very narrow images still make a valid bitmap.
        int w = Math.Max(1, (int)(b.Width * s)), h = Math.Max(1, (int)(b.Height * s));
        var t = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        t.SetResolution(96, 96);
        using var g = Graphics.FromImage(t);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(b, new Rectangle(0, 0, w, h), new Rectangle(0, 0, b.Width, b.Height), GraphicsUnit.Pixel);
        return t;
    }

    /// <summary>A clone that no longer references any file (safe to save to the same path).</summary>
    public static Bitmap Clone(Bitmap b)
    {
        var c = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
        c.SetResolution(96, 96);
        using var g = Graphics.FromImage(c);
        g.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height), new Rectangle(0, 0, b.Width, b.Height), GraphicsUnit.Pixel);
        return c;
    }

    /// <summary>Loads an image without locking the file (Image.FromFile would
    /// keep the file open for the whole life of the Bitmap).</summary>
    public static Bitmap? LoadUnlocked(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Reads all bytes first so the file is closed before decoding; the returned Bitmap
            // copies the pixels, so the stream can then be disposed.
            var bytes = File.ReadAllBytes(path);
            using var ms = new MemoryStream(bytes);
            using var img = Image.FromStream(ms);
            return new Bitmap(img);
        }
        catch { return null; }
    }

    /// <summary>
    /// Uses local time to the second, so two saves within the same second get the same name.
    /// </summary>
    public static string DefaultFileName(string ext) => $"RalteVio_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.{ext}";
}
