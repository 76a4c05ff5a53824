using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Langue : le texte source est en français ; en anglais, T le traduit, entier s'il est connu,
/// sinon morceau par morceau (les phrases autour des nombres et des noms).
/// </summary>
internal static class L
{
    public static bool Fr = Program.French;
    public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(Fr ? "fr-FR" : "en-GB"); } }
    public static string DateShort { get { return Fr ? "d MMMM 'à' HH:mm" : "d MMMM 'at' HH:mm"; } }
    public static string DateFull { get { return Fr ? "ddd d MMM yyyy, HH:mm" : "ddd d MMM yyyy, HH:mm"; } }
    public static string DateLong { get { return Fr ? "dddd d MMMM 'à' HH:mm" : "dddd d MMMM 'at' HH:mm"; } }

    static readonly Dictionary<string, string> done = new Dictionary<string, string>();

    public static void Set(bool fr)
    {
        Fr = fr;
        Program.French = fr;
        lock (done) done.Clear();
    }

    public static string T(string s)
    {
        if (Fr || string.IsNullOrEmpty(s)) return s;
        lock (done)
        {
            string r;
            if (done.TryGetValue(s, out r)) return r;
            if (!En.TryGetValue(s, out r))
            {
                r = s;
                foreach (KeyValuePair<string, string> p in Parts) r = r.Replace(p.Key, p.Value);
            }
            if (done.Count > 4000) done.Clear();
            done[s] = r;
            return r;
        }
    }

    /// <summary>Textes entiers.</summary>
    static readonly Dictionary<string, string> En = new Dictionary<string, string>
    {
    };

    /// <summary>Morceaux de phrases, les plus longs d'abord.</summary>
    static readonly List<KeyValuePair<string, string>> Parts = new Dictionary<string, string>
    {
    }.OrderByDescending(p => p.Key.Length).ToList();
}

internal static class Msg
{
    /// <summary>Boîte de message, dans la langue choisie.</summary>
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        return MessageBox.Show(owner, L.T(text), L.T(caption), buttons, icon);
    }
}
