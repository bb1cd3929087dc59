/*
 * Reads the BOQ catalogue from a JSON resource embedded in the add-in assembly into a list of
 * tables, each with its fields. Small helpers read optional JSON properties and give null or false
 * when a property is absent. A static list holds two fixed lists of strings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelvoLin.Cpm
{
    public static partial class BoqCatalog
    {
        static readonly Guid SCHEMA = new Guid("443996EC-C31C-4B61-91B7-8D9B2CEE4F17");
        /// <summary>อ่านแคตตาล็อก BOQ ที่ฝังมากับ add-in (WelvoLin.Cpm.dll) — ตาราง + ช่องข้อมูลของแต่ละตาราง</summary>
        static List<CatTable> Load(string name)
        {
            var tables = new List<CatTable>();
            // A missing resource name gives a null stream, and JsonDocument.Parse then throws.
            using (Stream s = typeof(BoqCatalog).Assembly.GetManifestResourceStream(name))
            using (JsonDocument doc = JsonDocument.Parse(s))
                foreach (JsonElement t in doc.RootElement.GetProperty("tables").EnumerateArray())
                {
                    // Cats stays null when the table has no "cats" array, unlike Options below,
                    // which falls back to an empty list.
                    var table = new CatTable { Key = Text(t, "key"), Label = Text(t, "label"), Group = Text(t, "group"), Cats = Strings(t, "cats") };
                    // A table without a keyword is never picked automatically.
                    if (Text(t, "keywordPattern") is string kw) table.KeywordPattern = new Regex(kw, RegexOptions.IgnoreCase);
                    // Every table must have a "fields" array; GetProperty throws when it is
                    // absent.
                    foreach (JsonElement f in t.GetProperty("fields").EnumerateArray())
                        table.Fields.Add(new CatField
                        {
                            Key = Text(f, "key"), Label = Text(f, "label"), Type = Text(f, "type"), Geometry = Text(f, "geometry"),
                            Options = Strings(f, "options") ?? new List<string>(), OptionList = Strings(f, "optionList"),
                            Data = f.TryGetProperty("data", out JsonElement d) ? Val(d) : null,
                            Cnt = Flag(f, "cnt"), NotApplicable = Flag(f, "notApplicable"), Nominal = Text(f, "nominal"),
                            Dependencies = Strings(f, "dependencies"),
                            ListIndex = f.TryGetProperty("listIndex", out JsonElement c) ? c.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32()) : null,
                        });
                    tables.Add(table);
                }
            return tables;
        }

        /// <summary>
        /// A JSON null gives null, but a number or other non-string value under the key makes
        /// GetString throw.
        /// </summary>
        static string Text(JsonElement o, string k) => o.TryGetProperty(k, out JsonElement v) ? v.GetString() : null;
        /// <summary>
        /// Only a literal true counts; false, 1 or "true" all give false.
        /// </summary>
        static bool Flag(JsonElement o, string k) => o.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.True;
        /// <summary>
        /// An absent key gives null rather than an empty list, and every array item must be a
        /// string or null.
        /// </summary>
        static List<string> Strings(JsonElement o, string k) => o.TryGetProperty(k, out JsonElement v) ? v.EnumerateArray().Select(x => x.GetString()).ToList() : null;

        public static readonly List<List<String>> Lists = new List<List<String>>()
        {
            new List<string>() {"H250", "H300", "H350", "H380", "H400", "H450", "H500", "H600" },
            new List<string>() {"A750F490", "A750F560", "A800F560", "A850F560", "A900F560", "A900F630", "A1000F630", "A1000F700", "A1100F700", "A1100F790" },
        };
    }
}
