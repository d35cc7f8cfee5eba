/*
 * Keeps a list of past uploads in memory, saves it as JSON in the app data folder and stores one
 * PNG thumbnail per upload, named by its Id. Load fills the list once. Add, Remove and Clear
 * change the list under a shared lock, save the whole list again and then raise Changed. If Load
 * is not called first, the list starts empty and the first save overwrites any existing file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RalteVio;

/// One past upload.
internal sealed class HistoryItem
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string Direct { get; set; } = "";
    public string DeleteToken { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public string ExpiresAt { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public long Size { get; set; }
    public bool Protected { get; set; }
    public bool Burn { get; set; }
}

internal static class History
{
    private static readonly string FilePath = Path.Combine(Program.DataDir, "history.json");
    public static readonly string ThumbDir = Path.Combine(Program.DataDir, "thumbs");
    private static List<HistoryItem> _items = new();
    private static readonly object Lock = new();
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = false };
    /// <summary>
    /// When Add pushes the count past this cap, items are evicted one at a time until it fits: 301
    /// items means one item and its thumbnail are deleted.
    /// </summary>
    private const int MaxItems = 300;

    public static event Action? Changed;

    /// <summary>
    /// A missing file leaves the current list as it is. An unreadable file or bad JSON resets the
    /// list to empty, and the next Save writes that empty list over the file.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(FilePath))
                _items = JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(FilePath, Encoding.UTF8), Opt) ?? new();
        }
        catch { _items = new List<HistoryItem>(); }
    }

    private static void Save()
    {
        try
        {
            // The JSON is written to a side file first, so a failed write leaves the previous
            // history.json untouched.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_items, Opt), Encoding.UTF8);
            // File.Replace needs an existing target, so the very first save moves the temp file
            // into place instead.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
        }
        catch (Exception ex) { Program.Log("Gecmis kaydedilemedi: " + ex.Message); }
    }

    /// <summary>Newest first.</summary>
    public static List<HistoryItem> Items { get { lock (Lock) return _items.OrderByDescending(i => i.CreatedUtc).ToList(); } }

    public static string ThumbPath(string id) => Path.Combine(ThumbDir, id + ".png");

    public static void Add(HistoryItem item, Bitmap? thumb)
    {
        lock (Lock)
        {
            try
            {
                Directory.CreateDirectory(ThumbDir);
                thumb?.Save(ThumbPath(item.Id), System.Drawing.Imaging.ImageFormat.Png);
            }
            catch { }
            _items.Add(item);
            while (_items.Count > MaxItems)
            {
                // Eviction picks the smallest CreatedUtc, not the first item added, so an item
                // with an older timestamp goes first even if it was added later.
                var oldest = _items.OrderBy(i => i.CreatedUtc).First();
                _items.Remove(oldest);
                try { File.Delete(ThumbPath(oldest.Id)); } catch { }
            }
            Save();
        }
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
    }

    public static void Remove(string id)
    {
        lock (Lock)
        {
            // Removes every entry with this Id; an unknown Id still rewrites the file and raises
            // Changed.
            _items.RemoveAll(i => i.Id == id);
            try { File.Delete(ThumbPath(id)); } catch { }
            Save();
        }
        Changed?.Invoke();
    }

    public static void Clear()
    {
        lock (Lock)
        {
            foreach (var i in _items)
                try { File.Delete(ThumbPath(i.Id)); } catch { }
            _items.Clear();
            Save();
        }
        Changed?.Invoke();
    }
}
