// Stand-in for NGUI: Localization (texts per language from the CSV asset "Localization": KEY,English,Russian,...).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class Localization
{
    private static string[] mLanguages;
    private static Dictionary<string, string[]> mDictionary;
    private static int mIndex;

    public static string[] knownLanguages
    {
        get
        {
            Load();
            return mLanguages;
        }
    }

    // An unknown language is ignored, as NGUI does when it finds no such column.
    public static string language
    {
        get
        {
            Load();
            return mIndex < mLanguages.Length ? mLanguages[mIndex] : "";
        }
        // Unlike NGUI, which also saves the choice in PlayerPrefs and broadcasts OnLocalize to
        // refresh labels, this setter only moves the column index.
        set
        {
            Load();
            int i = System.Array.IndexOf(mLanguages, value);
            if (i >= 0) mIndex = i;
        }
    }

    // An unknown key answers the key; an empty cell falls back to the first language.
    public static string Get(string key, bool warnIfMissing = true)
    {
        Load();
        string[] values;
        // warnIfMissing is ignored: a missing key returns silently, where NGUI logs a warning in
        // the editor.
        if (key == null || !mDictionary.TryGetValue(key, out values)) return key;
        if (mIndex < values.Length && values[mIndex] != "") return values[mIndex];
        return values.Length > 0 && values[0] != "" ? values[0] : key;
    }

    private static void Load()
    {
        if (mDictionary != null) return;
        mDictionary = new Dictionary<string, string[]>();
        mLanguages = new string[0];
        TextAsset asset = Resources.Load<TextAsset>("Localization");
        if (asset == null) return;
        List<List<string>> rows = ReadCsv(asset.text.TrimStart('\uFEFF'));
        if (rows.Count == 0) return;
        mLanguages = rows[0].GetRange(1, rows[0].Count - 1).ToArray();
        for (int r = 1; r < rows.Count; r++)
        {
            List<string> row = rows[r];
            if (row[0] == "") continue;
            var values = new string[mLanguages.Length];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = i + 1 < row.Count ? row[i + 1].Replace("\\n", "\n") : "";
            }
            mDictionary[row[0]] = values;
        }
    }

    // Fields split at commas; a quoted field may hold commas, line breaks and doubled quotes.
    private static List<List<string>> ReadCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',')
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                if (row.Count > 1 || row[0] != "") rows.Add(row);
                row = new List<string>();
            }
            else field.Append(c);
        }
        row.Add(field.ToString());
        if (row.Count > 1 || row[0] != "") rows.Add(row);
        return rows;
    }
}
