/*
 * Keeps the link text and the auto flag in one JSON file under roaming application data. Every
 * getter reads the file again, and every setter rewrites both values, so each setter keeps the
 * other value as it is.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace WelvoLin.Cpm
{
    public static class Settings
    {
        static readonly string FILE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelvoLin", "cpm-revit.json");

        private static JsonElement? Read()
        {
            // Clone keeps the root usable after the document is disposed. A missing or unparsable
            // file yields null, so the getters fall back to their defaults.
            try { if (!File.Exists(FILE)) return null; using (var d = JsonDocument.Parse(File.ReadAllText(FILE, Encoding.UTF8))) return d.RootElement.Clone(); }
            catch (Exception) { return null; }
        }
        private static void Write(string link, bool auto)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FILE));
            File.WriteAllText(FILE, JsonSerializer.Serialize(new { link = (link ?? "").Trim(), auto = auto }), Encoding.UTF8);
        }
        // The personal MCP link; empty means the add-in works with saved/opened .json files instead.
        public static string Link { get { var r = Read(); JsonElement v; return r.HasValue && r.Value.TryGetProperty("link", out v) ? (v.GetString() ?? "") : ""; } set { Write(value, Auto); } }
        /// <summary>
        /// Auto is true unless the file holds an explicit JSON false.
        /// </summary>
        public static bool Auto { get { var r = Read(); JsonElement v; return !r.HasValue || !r.Value.TryGetProperty("auto", out v) || v.ValueKind != JsonValueKind.False; } set { Write(Link, value); } }
    }
}
