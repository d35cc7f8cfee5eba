using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteVio;

/// <summary>Every user setting, kept as JSON in DataDir/settings.json.</summary>
internal sealed class AppSettings
{
    public string ServerUrl { get; set; } = "https://imagehost.example";
    public bool FirstRunDone { get; set; }
    public bool UsePrintScreen { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
    public bool CheckUpdates { get; set; } = true;

    public HotkeySetting HotkeyRegion { get; set; } = new() { Key = Keys.PrintScreen };
    public HotkeySetting HotkeyFull { get; set; } = new() { Key = Keys.PrintScreen, Ctrl = true };
    public HotkeySetting HotkeyWindow { get; set; } = new() { Key = Keys.PrintScreen, Alt = true };
    public HotkeySetting HotkeyLast { get; set; } = new() { Key = Keys.PrintScreen, Shift = true };

    /// <summary>The last captured region in screen coordinates, for "Son bölge".</summary>
    public int LastRegionX { get; set; }
    public int LastRegionY { get; set; }
    public int LastRegionW { get; set; }
    public int LastRegionH { get; set; }

    /// <summary>"png" or "jpg".</summary>
    public string ImageFormat { get; set; } = "png";
    public int JpegQuality { get; set; } = 90;
    public bool QuickSave { get; set; } = true;
    public string SaveFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RalteVio");

    public string DefaultExpiry { get; set; } = "never";
    public bool AutoCopyLink { get; set; } = true;
    public bool OpenAfterUpload { get; set; }

    public bool ShowMagnifier { get; set; } = true;
    public bool DetectWindows { get; set; } = true;
    /// <summary>The last annotation colour as ARGB.</summary>
    public int LastColor { get; set; } = Color.FromArgb(244, 63, 94).ToArgb();
    public int LastWidth { get; set; } = 4;
}

/// <summary>Loads the settings once and saves them on every change.</summary>
internal static class SettingsStore
{
    private static readonly string FilePath = Path.Combine(Program.DataDir, "settings.json");
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static AppSettings Current { get; private set; } = Load();

    /// <summary>A missing, unreadable or broken file gives the defaults.</summary>
    internal static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath, Encoding.UTF8), Opt) ?? new AppSettings();
        }
        catch (Exception ex) { Program.Log("Ayarlar okunamadi: " + ex.Message); }
        return new AppSettings();
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Program.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Opt), Encoding.UTF8);
        }
        catch (Exception ex) { Program.Log("Ayarlar kaydedilemedi: " + ex.Message); }
    }
}

/// <summary>A global shortcut: a key with its modifiers. Key None means no shortcut.</summary>
internal sealed class HotkeySetting
{
    public Keys Key { get; set; }
    public bool Ctrl { get; set; }
    public bool Shift { get; set; }
    public bool Alt { get; set; }
    public bool Win { get; set; }

    [JsonIgnore] public bool IsEmpty => Key == Keys.None;

    /// <summary>RegisterHotKey's flags: MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8.</summary>
    [JsonIgnore] public uint Modifiers => (Alt ? 1u : 0) | (Ctrl ? 2u : 0) | (Shift ? 4u : 0) | (Win ? 8u : 0);

    /// <summary>The held modifiers, e.g. "Ctrl + Shift"; empty when none.</summary>
    public string ModifierText()
    {
        var parts = new List<string>();
        if (Ctrl) parts.Add("Ctrl");
        if (Shift) parts.Add("Shift");
        if (Alt) parts.Add("Alt");
        if (Win) parts.Add("Win");
        return string.Join(" + ", parts);
    }

    /// <summary>As the tiles, the menu and the box show it, e.g. "Ctrl + PrintScreen"; empty when unset.</summary>
    public override string ToString()
    {
        if (IsEmpty) return "";
        // Keys.PrintScreen shares its value with Snapshot, and D0..D9 are the digit keys.
        string key = Key == Keys.PrintScreen ? "PrintScreen"
            : Key is >= Keys.D0 and <= Keys.D9 ? ((char)('0' + (Key - Keys.D0))).ToString()
            : Key.ToString();
        string mods = ModifierText();
        return mods.Length == 0 ? key : mods + " + " + key;
    }

    public HotkeySetting Clone() => (HotkeySetting)MemberwiseClone();
}
