/*
 * Holds a list of cats, a list of fields, three strings and a keyword regex, and finds fields by
 * key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelvoLin.Cpm
{
    public sealed class CatTable
    {
        public List<string> Cats = new List<string>();
        public List<CatField> Fields = new List<CatField>();
        public string Key, Label, Group;
        public Regex KeywordPattern;
        public CatField Field(string k)
        {
            // Linear scan: gives the first field whose Key equals k, or null if none match.
            return Fields.FirstOrDefault(f => f.Key == k);
        }
    }
}
