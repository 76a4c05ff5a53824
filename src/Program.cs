/*
 * Starts one instance of the window and keeps the user's settings. A named auto-reset event
 * decides which launch is first, and later launches signal it and exit. Server addresses come from
 * the exe's config file, with built-in defaults. All other settings live in one JSON dictionary
 * under the roaming application data folder, which the first Get loads and each Put rewrites whole
 * under one lock. Typed accessors turn that dictionary's JSON shapes back into checks, history,
 * favourites, player counts and the schedule, and small helpers cover the Run key, a desktop
 * shortcut, seasonal decor, HTTP and JSON lookups.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Point d'entrée et réglages : RedMClean.exe.config pour les adresses, un fichier JSON dans AppData pour le reste.</summary>
internal static class Program
{
    /// <summary>Signalé par un deuxième lancement pour ramener la fenêtre du premier.</summary>
    internal static EventWaitHandle ShowEvt;

    [STAThread]
    static void Main()
    {
        bool first;
        // The out flag is true only for the process that created the named event. Any later
        // process gets the existing event, sets it so the first instance can bring its window
        // back, and returns before building a form.
        ShowEvt = new EventWaitHandle(false, EventResetMode.AutoReset, "RedMClean.Show", out first);
        if (!first) { ShowEvt.Set(); return; }
        // L'ancien exe mis de côté par une mise à jour.
        try { File.Delete(Application.ExecutablePath + ".old"); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }

    // ---------------- Adresses (RedMClean.exe.config)
    static string Setting(string key, string def)
    {
        try
        {
            // The config next to the assembly is read on each call. A missing key, an empty value
            // or an unreadable config falls back to def, so an empty SiteUrl in the config still
            // gives the default.
            KeyValueConfigurationElement e = ConfigurationManager.OpenExeConfiguration(typeof(Program).Assembly.Location).AppSettings.Settings[key];
            if (e != null && e.Value.Length > 0) return e.Value;
        }
        catch { }
        return def;
    }

    /// <summary>
    /// These are evaluated once, when the class is first used, and are plain static fields rather
    /// than readonly, so they can be reassigned at run time.
    /// </summary>
    internal static string SiteUrl = Setting("SiteUrl", "");
    internal static string CfxApi = Setting("CfxApi", "https://frontend.cfx-services.net/api/servers/single/");
    internal static string DiscordUrl = Setting("DiscordUrl", "");

    // ---------------- Réglages de l'utilisateur
    static readonly object gate = new object();
    /// <summary>
    /// MaxJsonLength is raised to int.MaxValue so that a large settings file, such as a long
    /// history or many player series, is not rejected by the serializer's default limit.
    /// </summary>
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static Dictionary<string, object> store;

    static string StoreFile { get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RedMClean"), "settings.json"); } }

    static T Get<T>(string key, T def)
    {
        lock (gate)
        {
            // The file is loaded only once, on first access. A missing or malformed file, or one
            // whose top level is not an object, leaves an empty dictionary, and the next Put
            // overwrites the file with it.
            if (store == null)
            {
                try { store = json.DeserializeObject(File.ReadAllText(StoreFile)) as Dictionary<string, object>; } catch { }
                if (store == null) store = new Dictionary<string, object>();
            }
            object v;
            // Values keep the shapes the deserializer produced, so T must match them: arrays come
            // back as object[] and objects as Dictionary<string, object>, which is why callers ask
            // for those types. A key holding another type returns def rather than throwing.
            return store.TryGetValue(key, out v) && v is T ? (T)v : def;
        }
    }

    /// <summary>Enregistre une valeur (null l'efface) ; elle est gardée sous sa forme JSON.</summary>
    static void Put(string key, object value)
    {
        lock (gate)
        {
            // Called only to load the store if no Get has run yet. The lock is re-entrant, so
            // taking gate again inside Get is fine.
            Get<object>(key, null);
            if (value == null) store.Remove(key);
            else store[key] = json.DeserializeObject(json.Serialize(value));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
                // The whole dictionary is rewritten on every Put. A write failure is ignored, and
                // the value stays in memory for this session.
                File.WriteAllText(StoreFile, json.Serialize(store));
            }
            catch { }
        }
    }

    static DateTime GetTime(string key)
    {
        DateTime d;
        // Times are stored as round-trip "o" strings, and RoundtripKind restores their Kind. A
        // missing or unparsable entry reads as DateTime.MinValue.
        return DateTime.TryParse(Get<string>(key, null), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d) ? d : DateTime.MinValue;
    }

    static void PutTime(string key, DateTime d) { Put(key, d.ToString("o", CultureInfo.InvariantCulture)); }

    static void AddTo(string key, string v)
    {
        lock (gate)
        {
            // Membership uses object equality, which for strings compares content, so adding the
            // same id twice keeps one copy.
            List<object> l = Get(key, new object[0]).ToList();
            if (!l.Contains(v)) l.Add(v);
            Put(key, l);
        }
    }

    /// <summary>Le dossier data choisi, sinon celui de l'installation habituelle.</summary>
    internal static string DataPath
    {
        // A saved path wins even if the folder no longer exists. ForgetSavedPath clears it, so the
        // default under local application data is used again.
        get { return Get<string>("dataPath", null) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RedM", "RedM.app", "data"); }
    }
    internal static void SavePath(string path) { Put("dataPath", path); }
    internal static void ForgetSavedPath() { Put("dataPath", null); }

    internal static Dictionary<string, bool> LoadChecks()
    {
        Dictionary<string, bool> r = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Keys are matched case-insensitively on load but saved with the case of each row's Name.
        foreach (KeyValuePair<string, object> kv in Get("checks", new Dictionary<string, object>())) r[kv.Key] = Convert.ToBoolean(kv.Value);
        return r;
    }

    internal static void SaveChecks(IEnumerable<RowItem> items)
    {
        lock (gate)
        {
            // Merges into a copy of the saved map, so entries for rows missing from items are kept
            // rather than dropped.
            Dictionary<string, object> d = new Dictionary<string, object>(Get("checks", new Dictionary<string, object>()));
            foreach (RowItem it in items) d[it.Name] = it.Checked;
            Put("checks", d);
        }
    }

    /// <summary>
    /// Each property reads through Get and writes through Put, so every setter rewrites the file.
    /// The defaults shown apply until a value is saved.
    /// </summary>
    internal static bool French { get { return Get("french", true); } set { Put("french", value); } }
    internal static bool SeasonalDecor { get { return Get("seasonal", true); } set { Put("seasonal", value); } }
    internal static int AutoMode { get { return Get("autoMode", 0); } set { Put("autoMode", value); } }
    internal static bool CrashAlerts { get { return Get("crashAlerts", false); } set { Put("crashAlerts", value); } }
    internal static DateTime CrashSeen { get { return GetTime("crashSeen"); } set { PutTime("crashSeen", value); } }
    internal static DateTime LastClean { get { return GetTime("lastClean"); } set { PutTime("lastClean", value); } }
    internal static string LastServer { get { return Get<string>("lastServer", null); } set { Put("lastServer", value); } }
    internal static bool CleanBeforeJoin { get { return Get("cleanBeforeJoin", false); } set { Put("cleanBeforeJoin", value); } }
    internal static bool CloseAfterLaunch { get { return Get("closeAfterLaunch", false); } set { Put("closeAfterLaunch", value); } }

    // ---------------- Historique des vidages, le plus récent d'abord
    internal static void AddHistory(long bytes, string source)
    {
        lock (gate)
        {
            List<object> h = Get("history", new object[0]).ToList();
            // Times are stored as local Ticks, a long, and LoadHistory rebuilds them with new
            // DateTime(ticks). Insert(0) keeps the newest first, and the list has no cap.
            h.Insert(0, new Dictionary<string, object> { { "when", DateTime.Now.Ticks }, { "source", source }, { "bytes", bytes } });
            Put("history", h);
        }
    }

    internal static List<HistoryEntry> LoadHistory()
    {
        return Get("history", new object[0]).OfType<Dictionary<string, object>>()
            .Select(d => new HistoryEntry { When = new DateTime(Convert.ToInt64(d["when"])), Source = Convert.ToString(d["source"]), Bytes = Convert.ToInt64(d["bytes"]) }).ToList();
    }

    internal static void ClearHistory() { Put("history", null); }

    // ---------------- Serveurs
    internal static List<Fav> LoadFavs()
    {
        // The keys Name and Addr match the property names under which SaveFavs serializes each
        // Fav.
        return Get("favs", new object[0]).OfType<Dictionary<string, object>>().Select(d => new Fav { Name = Convert.ToString(d["Name"]), Addr = Convert.ToString(d["Addr"]) }).ToList();
    }
    internal static void SaveFavs(List<Fav> favs) { Put("favs", favs); }

    /// <summary>Garde le nombre de joueurs d'un serveur, un point toutes les 5 minutes au plus, sur 24 heures.</summary>
    internal static void SavePlayers(string addr, int clients)
    {
        lock (gate)
        {
            DateTime now = DateTime.Now;
            Dictionary<string, object> all = new Dictionary<string, object>(Get("players", new Dictionary<string, object>()));
            object pts;
            // Points are [ticks, clients] pairs. Those older than 24 hours are dropped on each
            // save, which keeps a server's series near 288 points at most (24 × 60 / 5).
            List<object[]> l = (all.TryGetValue(addr, out pts) ? (object[])pts : new object[0]).Cast<object[]>()
                .Where(p => new DateTime(Convert.ToInt64(p[0])) > now.AddHours(-24)).ToList();
            // Nothing is written while the newest kept point is under 5 minutes old. A save at
            // 10:03 after one at 10:00 is skipped, and one at 10:06 is kept.
            if (l.Count > 0 && new DateTime(Convert.ToInt64(l[l.Count - 1][0])) > now.AddMinutes(-5)) return;
            l.Add(new object[] { now.Ticks, clients });
            // Pruning happens for a server only when that server is saved.
            all[addr] = l;
            Put("players", all);
        }
    }

    internal static List<KeyValuePair<DateTime, int>> LoadPlayers(string addr, TimeSpan span)
    {
        object pts;
        if (!Get("players", new Dictionary<string, object>()).TryGetValue(addr, out pts)) return new List<KeyValuePair<DateTime, int>>();
        // span only narrows what is returned, since up to 24 hours of points may be stored. The
        // result is sorted oldest first.
        DateTime from = DateTime.Now - span;
        return ((object[])pts).Cast<object[]>().Select(p => new KeyValuePair<DateTime, int>(new DateTime(Convert.ToInt64(p[0])), Convert.ToInt32(p[1])))
            .Where(p => p.Key >= from).OrderBy(p => p.Key).ToList();
    }

    // ---------------- Planification
    internal static Plan LoadPlan()
    {
        Plan p = new Plan();
        // Without a saved plan, Plan's defaults apply: disabled, starting today at 03:00, run
        // once.
        Dictionary<string, object> d = Get<Dictionary<string, object>>("plan", null);
        if (d == null) return p;
        // Fields are read in order inside one try. A missing or bad key stops reading there:
        // fields already read stay set, and the rest keep their defaults.
        try
        {
            p.Enabled = Convert.ToBoolean(d["enabled"]);
            p.StartDate = new DateTime(Convert.ToInt64(d["start"]));
            p.Hour = Convert.ToInt32(d["hour"]); p.Minute = Convert.ToInt32(d["minute"]);
            p.Rec = Convert.ToInt32(d["rec"]); p.Every = Convert.ToInt32(d["every"]); p.Days = Convert.ToInt32(d["days"]);
            // A done of 0 ticks rebuilds DateTime.MinValue, which Plan.Next treats as a plan never
            // activated.
            p.Done = new DateTime(Convert.ToInt64(d["done"]));
        }
        catch { }
        return p;
    }

    internal static void SavePlan(Plan p)
    {
        Put("plan", new Dictionary<string, object> { { "enabled", p.Enabled }, { "start", p.StartDate.Ticks }, { "hour", p.Hour }, { "minute", p.Minute },
            { "rec", p.Rec }, { "every", p.Every }, { "days", p.Days }, { "done", p.Done.Ticks } });
    }

    // ---------------- Démarrage avec Windows (clé Run de HKCU)
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    internal static bool StartWithWindows
    {
        get
        {
            // Only the presence of the value counts, not whether it points at this exe.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("RedMClean") != null; }
            catch { return false; }
        }
        set { if (value) AddStartup(); else RemoveStartup(); }
    }

    internal static void AddStartup()
    {
        // The path is quoted so that a folder with spaces is passed as one command.
        try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue("RedMClean", "\"" + Application.ExecutablePath + "\""); }
        catch { }
    }

    internal static void RemoveStartup()
    {
        // The key is opened writable. DeleteValue with false does not throw when the value is
        // absent.
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (k != null) k.DeleteValue("RedMClean", false); }
        catch { }
    }

    // ---------------- Annonces, ReShade, raccourci, saisons
    internal static bool AnnouncementSeen(string id) { return Get("seen", new object[0]).Contains(id); }
    internal static void MarkAnnouncementSeen(string id) { AddTo("seen", id); }
    internal static bool ReShadeAnswered(string file) { return Get("reshade", new object[0]).Contains(file); }
    internal static void MarkReShadeAnswered(string file) { AddTo("reshade", file); }

    static string ShortcutFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RedM Clean.url"); } }
    internal static bool ShortcutExists { get { return File.Exists(ShortcutFile); } }

    internal static void CreateShortcut()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ShortcutFile));
            // The .url file points at a file: URI built from the exe path and uses the exe as its
            // icon. If the write fails, ShortcutExists stays false.
            File.WriteAllText(ShortcutFile, "[InternetShortcut]\r\nURL=" + new Uri(Application.ExecutablePath).AbsoluteUri + "\r\nIconFile=" + Application.ExecutablePath + "\r\nIconIndex=0\r\n");
        }
        catch { }
    }

    /// <summary>Index dans Skin.All du décor du jour, 0 quand les décors sont coupés.</summary>
    internal static int SeasonIndex() { return SeasonIndex(DateTime.Today); }

    internal static int SeasonIndex(DateTime day)
    {
        // Returns indexes into Skin.All: 1 from 20 Oct to 2 Nov, 2 from 1 to 26 Dec, 3 from 27 Dec
        // to 6 Jan, 4 from 7 to 15 Feb, otherwise 0.
        if (!SeasonalDecor) return 0;
        int m = day.Month, d = day.Day;
        if ((m == 10 && d >= 20) || (m == 11 && d <= 2)) return 1;
        if (m == 12 && d <= 26) return 2;
        // Relies on the test above: December dates still here are the 27th to the 31st, so 31 Dec
        // gives 3.
        if (m == 12 || (m == 1 && d <= 6)) return 3;
        if (m == 2 && d >= 7 && d <= 15) return 4;
        return 0;
    }

    // ---------------- Réseau et JSON
    /// <summary>GET en texte ; lève WebException.</summary>
    internal static string Http(string url, int timeoutMs)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        // Timeout limits waiting for the response and ReadWriteTimeout limits reading the body,
        // both with the same value.
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "RedMClean";
        // The body is decoded as UTF-8, whatever charset the server declares.
        using (WebResponse resp = req.GetResponse())
        using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return r.ReadToEnd();
    }

    internal static object ParseJson(string text) { return json.DeserializeObject(text); }

    /// <summary>Descend dans des objets JSON par leurs clés ; null dès qu'une clé manque.</summary>
    internal static object Dig(object obj, params string[] keys)
    {
        foreach (string k in keys)
        {
            Dictionary<string, object> d = obj as Dictionary<string, object>;
            // A non-object on the way, such as an array or a number, also gives null. With no
            // keys, the input is returned as is.
            if (d == null || !d.TryGetValue(k, out obj)) return null;
        }
        return obj;
    }

    /// <summary>Adresse de serveur sans préfixe de lien ni barre finale ; null si vide.</summary>
    internal static string NormalizeAddr(string addr)
    {
        if (addr == null) return null;
        string a = addr.Trim();
        foreach (string p in new[] { "redm://connect/", "connect ", "https://", "http://" })
            if (a.StartsWith(p, StringComparison.OrdinalIgnoreCase)) a = a.Substring(p.Length).Trim();
        a = a.TrimEnd('/');
        // Input made only of prefixes, spaces or slashes gives null.
        return a.Length > 0 ? a : null;
    }
}
