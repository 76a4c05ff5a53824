/*
 * Draws the server-detail page with a 24-hour player chart, and builds the list of diagnostic
 * items along with the helpers both use. PaintServerDetail reads the selected favourite's cached
 * status and its stored player samples, then draws everything at fixed form coordinates.
 * RunDiagnostic reads the executable path and running flag on the UI thread. A background thread
 * then measures the cache, calls BuildDiagnostic and hands the list back through BeginInvoke,
 * where diag is replaced and the scroll is reset. BuildDiagnostic reads the ini file beside the
 * data folder, crash dumps, logs, running processes, drives and memory, and also fills the facts
 * field. DiagTotal, DiagMax and SetDiagFromY turn the item list into a scroll range for the
 * diagnostic page.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

internal partial class MainForm : Form
{
    private void PaintServerDetail(Graphics g)
    {
        Fav f = favs[srvDetail];
        SrvStatus s;
        // An address missing from srv is drawn from a new SrvStatus rather than failing. Any State
        // other than online or offline shows the checking label in the muted colour.
        if (!srv.TryGetValue(f.Addr, out s)) s = new SrvStatus();

        Chip(g, BackRect, "‹  Retour", false, FB(9f));
        Str(g, f.Name, FH(12f), Theme.Text, new RectangleF(384f, 266f, 508f, 30f), StringAlignment.Near, StringAlignment.Center, true);

        RectangleF counts = new RectangleF(X0, 306f, CW, 70f);
        Box(g, counts, Theme.CR + 2f, Theme.Card, Theme.Border);
        // The player count appears only when online. The label uses the singular for 0 or 1 and
        // the plural above 1. Offline and any other state choose between the bad and muted
        // colours.
        bool online = s.State == "online";
        Str(g, online ? s.Clients.ToString() : "...", FH(28f), Theme.Text, new RectangleF(270f, 312f, 100f, 54f), StringAlignment.Near, StringAlignment.Center, false);
        Str(g, online ? (s.Clients > 1 ? "joueurs en ligne" : "joueur en ligne") : (s.State == "offline" ? "Hors ligne" : "Vérification..."), FB(10f), online ? Theme.Green : (s.State == "offline" ? Theme.Bad : Theme.Muted), new RectangleF(360f, 330f, 260f, 24f), StringAlignment.Near, StringAlignment.Center, false);
        // The capacity line is hidden when Max is zero or negative.
        if (online && s.Max > 0) Str(g, "Capacité : " + s.Max + " joueurs", FB(9f), Theme.Muted, new RectangleF(632f, 322f, 240f, 20f), StringAlignment.Far, StringAlignment.Near, false);
        Str(g, f.Addr, FB(8.5f), Theme.Muted, new RectangleF(532f, 346f, 340f, 18f), StringAlignment.Far, StringAlignment.Near, true);

        // Chart
        RectangleF chart = new RectangleF(X0, 386f, CW, 170f);
        Box(g, chart, Theme.CR + 2f, Theme.Card, Theme.Border);
        Str(g, "Joueurs sur les 24 dernières heures", FH(9.5f), Theme.Muted, new RectangleF(264f, 392f, 360f, 18f), StringAlignment.Near, StringAlignment.Near, false);
        // The plot area runs from cx0 to cx1 across the 24 hours, and from cy1 (zero players) up
        // to cy0 (the axis top).
        float cx0 = 298f, cx1 = 872f, cy0 = 418f;
        float cy1 = 534f;
        // Samples are taken in list order. Each entry is compared with the one before it to find
        // gaps, so the list is expected to be sorted by time.
        List<KeyValuePair<DateTime, int>> data = Program.LoadPlayers(f.Addr, TimeSpan.FromHours(24));
        // A point's x is its hours since from divided by 24. A sample taken 6 hours ago has 18
        // hours since from and lands at 75% of the plot width.
        DateTime now = DateTime.Now, from = now.AddHours(-24);

        // Fewer than two samples cannot form a line, so a message replaces the chart.
        if (data.Count < 2)
        {
            Str(g, "Pas encore assez de données. Un point est enregistré toutes les 5 minutes tant que RedM Clean est ouvert.", FB(9.5f), Theme.Muted, new RectangleF(288f, 430f, 564f, 90f), StringAlignment.Center, StringAlignment.Center, false);
        }
        else
        {
            // The axis top is at least 5 and is rounded up to a step chosen from the peak. A peak
            // of 23 gives step 10 and top (23+9)/10*10 = 30. A peak of 3 is lifted to 5, giving
            // step 5 and top 5.
            int maxV = Math.Max(5, data.Max(x => x.Value));
            int step = maxV <= 10 ? 5 : maxV <= 30 ? 10 : maxV <= 60 ? 20 : 50;
            int top = (maxV + step - 1) / step * step;
            using (Pen grid = new Pen(Color.FromArgb(60, Theme.Muted)))
            {
                // Three grid lines are drawn, at zero, half and full top. Labels use integer
                // division, so a top of 30 reads 0, 15, 30 and a top of 5 reads 0, 2, 5.
                for (int i = 0; i <= 2; i++)
                {
                    float y = cy1 - (cy1 - cy0) * i / 2f;
                    g.DrawLine(grid, cx0, y, cx1, y);
                    Str(g, (top * i / 2).ToString(), FB(8f), Theme.Muted, new RectangleF(254f, y - 8f, 38f, 16f), StringAlignment.Far, StringAlignment.Near, false);
                }
            }
            // The first tick is the next whole hour after from, moved forward to an hour divisible
            // by 6. A from of 14:37 becomes 15:00 and then 18:00. Ticks then repeat every 6 hours
            // while they are earlier than now.
            DateTime tick = new DateTime(from.Year, from.Month, from.Day, from.Hour, 0, 0).AddHours(1);
            while (tick.Hour % 6 != 0) tick = tick.AddHours(1);
            using (Pen tg = new Pen(Color.FromArgb(40, Theme.Muted)))
            {
                for (DateTime dtk = tick; dtk < now; dtk = dtk.AddHours(6))
                {
                    float xx = cx0 + (float)((dtk - from).TotalHours / 24.0) * (cx1 - cx0);
                    g.DrawLine(tg, xx, cy0, xx, cy1);
                    Str(g, dtk.ToString("HH") + "h", FB(8f), Theme.Muted, new RectangleF(xx - 20f, cy1 + 4f, 40f, 16f), StringAlignment.Center, StringAlignment.Near, false);
                }
            }
            // seg collects the points of one unbroken run. flush strokes the run and fills a
            // translucent area under it down to the baseline, then empties seg. A run of a single
            // point is dropped without drawing.
            List<PointF> seg = new List<PointF>();
            Action flush = delegate {
                if (seg.Count >= 2)
                {
                    using (GraphicsPath p = new GraphicsPath())
                    {
                        p.AddLines(seg.ToArray());
                        using (Pen pen = new Pen(Theme.Accent, 2.5f)) g.DrawPath(pen, p);
                    }
                    using (SolidBrush fb = new SolidBrush(Color.FromArgb(40, Theme.Accent)))
                    {
                        // The fill polygon is the line points, then the baseline under the last
                        // point, then the baseline under the first, which closes the shape.
                        PointF[] area = new PointF[seg.Count + 2];
                        seg.CopyTo(area);
                        area[seg.Count] = new PointF(seg[seg.Count - 1].X, cy1);
                        area[seg.Count + 1] = new PointF(seg[0].X, cy1);
                        g.FillPolygon(fb, area);
                    }
                }
                seg.Clear();
            };
            DateTime prev = DateTime.MinValue;
            foreach (KeyValuePair<DateTime, int> p in data)
            {
                // A gap of more than 20 minutes between neighbouring samples ends the current run.
                // A stretch with no recorded samples shows as a break instead of a straight line
                // bridging it.
                if (prev != DateTime.MinValue && (p.Key - prev).TotalMinutes > 20) flush();
                // y scales value/top into the plot height. A value of 15 with a top of 30 lands
                // halfway between cy1 and cy0.
                seg.Add(new PointF(cx0 + (float)((p.Key - from).TotalHours / 24.0) * (cx1 - cx0), cy1 - (float)p.Value / top * (cy1 - cy0)));
                prev = p.Key;
            }
            // This final call draws the last run, which the loop itself never closes.
            flush();

            // Peak vs quiet hours
            List<KeyValuePair<int, double>> byHour = data.GroupBy(x => x.Key.Hour).Where(h => h.Count() >= 2).Select(h => new KeyValuePair<int, double>(h.Key, h.Average(v => v.Value))).ToList();
            // An hour counts only with at least two samples, and peak and quiet are shown only
            // when three or more such hours exist. OrderBy is stable, so a tie keeps the hour that
            // appears first in the data. Math.Round rounds halves to even.
            if (byHour.Count >= 3)
            {
                KeyValuePair<int, double> pk = byHour.OrderByDescending(x => x.Value).First();
                KeyValuePair<int, double> qu = byHour.OrderBy(x => x.Value).First();
                Str(g, "Pic : vers " + pk.Key + "h, environ " + Math.Round(pk.Value) + " joueurs", FB(9.5f), Theme.Text, new RectangleF(250f, 566f, 360f, 20f), StringAlignment.Near, StringAlignment.Near, false);
                Str(g, "Plus calme : vers " + qu.Key + "h, environ " + Math.Round(qu.Value) + " joueurs", FB(9.5f), Theme.Muted, new RectangleF(250f, 588f, 360f, 20f), StringAlignment.Near, StringAlignment.Near, false);
            }
        }

        // The join button is a filled rounded shape at DetailJoin, with its label drawn over it.
        using (GraphicsPath fp = Theme.Round(DetailJoin, Theme.BR))
        using (SolidBrush sb = new SolidBrush(Theme.Accent)) g.FillPath(sb, fp);
        Str(g, "Rejoindre", FH(10.5f), Theme.OnAccent, DetailJoin, StringAlignment.Center, StringAlignment.Center, false);
        Str(g, "Un point est enregistré toutes les 5 minutes, tant que RedM Clean est ouvert.", FB(8.5f), Theme.Muted, new RectangleF(250f, 616f, 640f, 18f), StringAlignment.Near, StringAlignment.Near, false);
    }

    /// <summary>
    /// Big items take 122 units, others take 46, and each gets a 6-unit gap. Two big and three
    /// small items give 244 + 138 + 30 = 412.
    /// </summary>
    private float DiagTotal() { float h = 0f; foreach (DiagItem it in diag) h += it.Big ? 122f : 46f; return h + 6f * diag.Count; }
    /// <summary>
    /// This is how far the content can scroll past the 510 units that fit. A total of 412 gives 0
    /// and a total of 800 gives 290.
    /// </summary>
    private float DiagMax() { return Math.Max(0f, DiagTotal() - 510f); }

    private void SetDiagFromY(int y)
    {
        float max = DiagMax();
        // Nothing happens when everything fits.
        if (max <= 0f) return;
        // The thumb length is proportional to visible/total, with a minimum of 30. The pointer
        // position is mapped so the thumb centre follows it, clamped to 0..1. With a total of
        // 1020, the thumb is 255 and max is 510. A pointer at y=351 gives (351-96-127.5)/255 =
        // 0.5, so the scroll is 255.
        float thumb = Math.Max(30f, 510f * 510f / DiagTotal());
        float f = Math.Max(0f, Math.Min(1f, (y - 96f - thumb / 2f) / Math.Max(1f, 510f - thumb)));
        diagScroll = f * max;
        // Only the diagnostic region is repainted, not the whole form.
        Invalidate(new Rectangle(240, 92, 684, 520));
    }

    /// <summary>
    /// Looks for a logs folder in the parent of dataPath. A missing folder or any IO error returns
    /// null, so callers must test for null.
    /// </summary>
    private string LogsDir()
    {
        try { DirectoryInfo p = Directory.GetParent(dataPath); if (p == null) return null; string d = Path.Combine(p.FullName, "logs"); return Directory.Exists(d) ? d : null; } catch { return null; }
    }

    /// <summary>
    /// Level 0 is green and 1 is warning. Every other value, including 2, uses the bad colour.
    /// </summary>
    private static Color LvlColor(int l) { return l == 0 ? Theme.Green : (l == 1 ? Theme.Warn : Theme.Bad); }

    /// <summary>
    /// Same lookup as LogsDir, for the crashes folder.
    /// </summary>
    private string CrashDir()
    {
        try { DirectoryInfo p = Directory.GetParent(dataPath); if (p == null) return null; string d = Path.Combine(p.FullName, "crashes"); return Directory.Exists(d) ? d : null; }
        catch { return null; }
    }

    /// <summary>
    /// Returns the ini file path only when the file exists in the parent of dataPath, otherwise
    /// null.
    /// </summary>
    private string IniPath()
    {
        try { DirectoryInfo p = Directory.GetParent(dataPath); if (p == null) return null; string f = Path.Combine(p.FullName, "CitizenFX.ini"); return File.Exists(f) ? f : null; }
        catch { return null; }
    }

    /// <summary>
    /// Keys are case-insensitive and a later duplicate key overwrites an earlier one. A missing
    /// file or a failed read leaves the dictionary empty instead of throwing.
    /// </summary>
    private Dictionary<string, string> ReadIni()
    {
        Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string p = IniPath(); if (p == null) return d;
            foreach (string line in File.ReadAllLines(p))
            {
                int i = line.IndexOf('=');
                // Lines split at the first '=', so a value may itself contain '='. Section headers
                // in brackets and lines starting with '=' (index 0) are skipped, and keys and
                // values are trimmed.
                if (i > 0 && !line.StartsWith("[")) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }
        catch { }
        return d;
    }

    // ReShade (dxgi.dll etc. next to the game, identified by its version info) or any mod DLL
    private static List<string> FindInjectors(string gamePath, out string kind)
    {
        kind = null;
        List<string> found = new List<string>();
        try
        {
            // A null or missing path returns an empty list with kind left null.
            if (gamePath == null || !Directory.Exists(gamePath)) return found;
            // Only these fixed names in the top level of the game folder are checked; subfolders
            // are not searched.
            string[] proxies = new string[] { "dxgi.dll", "d3d9.dll", "d3d10.dll", "d3d11.dll", "d3d12.dll", "opengl32.dll", "dinput8.dll", "version.dll", "winmm.dll", "dsound.dll", "ScriptHookRDR2.dll" };
            foreach (string name in proxies)
            {
                string f = Path.Combine(gamePath, name);
                if (!File.Exists(f)) continue;
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(f);
                string cmp = v.CompanyName ?? "", prod = v.ProductName ?? "";
                // A product or company match sets kind to that label, overriding any label set
                // earlier. A generic find only sets its label when kind is still null, so the
                // matched label always wins once any such file is present.
                if (prod.IndexOf("ReShade", StringComparison.OrdinalIgnoreCase) >= 0 || cmp.IndexOf("crosire", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found.Add(f); kind = "ReShade";
                }
                else if (name == "ScriptHookRDR2.dll" || (cmp.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0 && cmp.IndexOf("Rockstar", StringComparison.OrdinalIgnoreCase) < 0))
                {
                    found.Add(f); if (kind == null) kind = "Mod ou injecteur";
                }
            }
        }
        catch { }
        return found;
    }

    private static bool IsSteamGame(string gamePath)
    {
        // A plain case-insensitive substring test for a steamapps folder. A null path gives false.
        return gamePath != null && gamePath.IndexOf("steamapps", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private string GameBuild()
    {
        try
        {
            DirectoryInfo parent = Directory.GetParent(dataPath);
            if (parent == null) return null;
            int best = 0;
            // Searches every subfolder of dataPath's parent and keeps the largest number after
            // game_ in matching file names. Files ending game_12 and game_40 give "40". No match,
            // or any error, gives null.
            foreach (string f in Directory.GetFiles(parent.FullName, "CitizenFX_SubProcess_game_*", SearchOption.AllDirectories))
            {
                Match m = Regex.Match(Path.GetFileName(f), @"game_(\d+)");
                if (m.Success) best = Math.Max(best, int.Parse(m.Groups[1].Value));
            }
            return best > 0 ? best.ToString() : null;
        }
        catch { return null; }
    }

    private static string Ago(TimeSpan t)
    {
        // Under an hour shows minutes with a minimum of 1, so 30 seconds gives "1 min". Under 48
        // hours shows whole hours, so 47.9 h gives "47 h". Otherwise it shows whole days, so 72 h
        // gives "3 jours".
        if (t.TotalMinutes < 60) return Math.Max(1, (int)t.TotalMinutes) + " min";
        if (t.TotalHours < 48) return (int)t.TotalHours + " h";
        return (int)t.TotalDays + " jours";
    }

    private bool WaitHandleCreated()
    {
        // Waits up to 60 × 100 ms = 6 s for the window handle, because BeginInvoke needs one. It
        // returns false if the handle still does not exist.
        for (int i = 0; i < 60 && !IsHandleCreated; i++) Thread.Sleep(100);
        return IsHandleCreated;
    }

    // ---------------------------------- Diagnostics

    private void RunDiagnostic()
    {
        // The busy flag makes a second call return at once while a run is still going.
        if (diagBusy) return;
        diagBusy = true;
        // exe and running are read on the UI thread before the thread starts, and the thread works
        // only with these copies.
        string exe = RedMExe();
        bool running = redmRunning;

        new Thread(delegate ()
        {
            // Folder size and the whole analysis run off the UI thread.
            long cache = DirSize(Path.Combine(dataPath, "cache"));
            List<DiagItem> r = BuildDiagnostic(exe, running, cache);
            // Without a handle, the busy flag is cleared and the result is discarded.
            if (!WaitHandleCreated()) { diagBusy = false; return; }
            BeginInvoke(new Action(delegate
            {
                diag.Clear();
                diag.AddRange(r);
                diagScroll = 0f;
                // Busy is cleared before the page check, so a result that arrives while another
                // page is shown still allows later runs.
                diagBusy = false;
                if (page != 4) return;
                Invalidate(new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
                // A finished analysis on the page may ask about ReShade, then opens the fixes when a
                // crash alert asked for them.
                MaybeAskReShade();
                // The flag is cleared before FixClicked so the fixes open only once per request.
                if (openFixAfterDiag) { openFixAfterDiag = false; FixClicked(); }
            }));
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Each section appends its items in a fixed order, with levels 0, 1 and 2 that LvlColor maps
    /// to colours. The method also sets a static flag on CrashAnalyzer and replaces facts.
    /// </summary>
    private List<DiagItem> BuildDiagnostic(string exe, bool running, long cache)
    {
        List<DiagItem> r = new List<DiagItem>();
        int diskLevel = 0;
        Dictionary<string, string> ini = ReadIni();
        // A missing key becomes null. A null game path makes FindInjectors return an empty list.
        string channel = ini.ContainsKey("UpdateChannel") ? ini["UpdateChannel"] : null;

        string iv = ini.ContainsKey("IVPath") ? ini["IVPath"] : null;
        string modKind;
        List<string> modFiles = FindInjectors(iv, out modKind);
        // This flag is set before the Analyze calls below, so the crash analysis here already sees
        // it.
        CrashAnalyzer.ReShade = (modKind == "ReShade");

        // RedM build
        if (exe == null) r.Add(new DiagItem { Title = "Version de RedM", Value = "Introuvable", Advice = "Choisis le dossier de RedM dans Paramètres.", Level = 2 });
        else
        {
            // If the version cannot be read, the default text is kept.
            string ver = "inconnue"; try { ver = FileVersionInfo.GetVersionInfo(exe).FileVersion; } catch { }
            // A non-empty saved build number is used first, otherwise the number scanned from file
            // names.
            string build = ini.ContainsKey("SavedBuildNumber") && ini["SavedBuildNumber"].Length > 0 ? ini["SavedBuildNumber"] : GameBuild();
            // A beta or canary channel raises this item to level 1.
            bool testing = channel != null && (channel.Equals("beta", StringComparison.OrdinalIgnoreCase) || channel.Equals("canary", StringComparison.OrdinalIgnoreCase));
            r.Add(new DiagItem
            {
                Title = "Version de RedM",
                Value = ver + (build != null ? ", build " + build : ""),
                Advice = (channel != null ? "Canal de mise à jour : " + channel + (testing ? ", plus récent mais parfois instable." : ".") : "Installé dans " + Path.GetDirectoryName(exe)),
                Level = testing ? 1 : 0
            });
        }

        // Last crash
        string crashDir = CrashDir(), logsDir = LogsDir();
        List<FileInfo> crashes = new List<FileInfo>();
        // Dumps are sorted newest first. An error leaves the list empty.
        try { if (crashDir != null) crashes = new DirectoryInfo(crashDir).GetFiles("*.dmp").OrderByDescending(f => f.LastWriteTime).ToList(); } catch { }
        List<CrashReport> reports = new List<CrashReport>();
        // Only the ten newest dumps are analysed, and reports[0] always belongs to crashes[0].
        foreach (FileInfo c in crashes.Take(10)) reports.Add(CrashAnalyzer.Analyze(c.FullName, logsDir));
        if (crashes.Count == 0) r.Add(new DiagItem { Title = "Dernier plantage", Value = "Aucun", Advice = "Aucun rapport de plantage enregistré.", Level = 0 });
        else
        {
            TimeSpan age = DateTime.Now - crashes[0].LastWriteTime;
            // Age sets the level: under 24 hours is 2, under 7 days is 1, older is 0.
            int level = age.TotalHours < 24 ? 2 : (age.TotalDays < 7 ? 1 : 0);
            CrashReport last = reports[0];
            r.Add(new DiagItem { Title = "Dernier plantage", Value = "Il y a " + Ago(age) + ", le " + crashes[0].LastWriteTime.ToString(L.DateShort, L.Culture), Cause = last.Cause, Technical = last.Technical, Fix = last.Fix, Level = level, Big = true, Advice = crashes.Count + (crashes.Count > 1 ? " rapports au total." : " rapport au total.")});

            // Recurring cause
            if (reports.Count >= 2)
            {
                // Unidentified causes are left out, and the rest are grouped by exact cause text
                // with the largest group first. The item appears only when one cause occurs at
                // least twice. Its level is 2 when that group's newest report is ThirdParty.
                var g = reports.Where(x => x.Cause != "Cause non identifiée").GroupBy(x => x.Cause).OrderByDescending(g2 => g2.Count()).FirstOrDefault();
                if (g != null && g.Count() >= 2)
                {
                    CrashReport ex = g.First();
                    r.Add(new DiagItem { Title = "Cause la plus fréquente", Value = g.Count() + " plantages sur " + reports.Count, Advice = g.Key, Level = ex.ThirdParty ? 2 : 1 });
                }
            }
        }

        // GPU from the log
        string gpu = CrashAnalyzer.LatestGpu(logsDir);
        if (gpu != null)
        {
            // The GPU string is a name, optionally followed by '|' and a driver version with its
            // "pilote " prefix removed.
            string[] gp = gpu.Split('|');
            r.Add(new DiagItem { Title = "Carte graphique", Value = gp[0], Advice = (gp.Length > 1 && gp[1].Length > 0) ? "Version du pilote : " + gp[1].Replace("pilote ", "") : "Lue dans le dernier journal de RedM.", Level = 0 });
        }

        // In-app overlays and capture layers
        HashSet<string> names = Native.ProcessNames();
        // Each OverlayApps entry pairs a process name at [0] with a display name at [1].
        List<string> overlays = OverlayApps.Where(a => names.Contains(a[0])).Select(a => a[1]).ToList();
        string lastCause = crashes.Count > 0 ? (reports[0].Cause ?? "") : "";
        // An overlay is blamed when the first word of its display name appears in the last cause
        // text, ignoring case.
        bool blame = overlays.Any(n => lastCause.IndexOf(n.Split(' ')[0], StringComparison.OrdinalIgnoreCase) >= 0);
        r.Add(new DiagItem
        {
            Title = "Superpositions et capture",
            Value = overlays.Count == 0 ? "Aucune détectée" : string.Join(", ", overlays.ToArray()),
            Advice = overlays.Count == 0 ? "Rien ne s'accroche au jeu en ce moment." : (blame ? "Lié au dernier plantage : désactive leur superposition." : "Ils peuvent s'accrocher au jeu. Désactive leur superposition si ça plante."),
            Level = overlays.Count == 0 ? 0 : (blame ? 2 : 1)
        });

        // Disk space: RedM's data drive and where the game is installed
        string drv = null, drvIv = null;
        // The data drive comes from dataPath when that exists, otherwise from exe, otherwise C:\.
        try { drv = Path.GetPathRoot(Directory.Exists(dataPath) ? dataPath : exe ?? "C:\\"); } catch { }
        try { if (iv != null && Directory.Exists(iv)) drvIv = Path.GetPathRoot(iv); } catch { }
        // A configured game folder that does not exist adds its own level 2 item.
        if (iv != null && drvIv == null) r.Add(new DiagItem { Title = "Dossier du jeu", Value = "Introuvable", Advice = iv + " n'existe pas. Vérifie le chemin du jeu dans RedM.", Level = 2 });
        // When the game drive is unknown or matches the data drive, only one disk entry is
        // produced, because the second entry's null path is skipped.
        bool sameDrv = drvIv == null || string.Equals(drv, drvIv, StringComparison.OrdinalIgnoreCase);
        foreach (string[] dv in new string[][] { new string[] { drv, sameDrv ? "Espace disque" : "Disque du cache" }, new string[] { sameDrv ? null : drvIv, "Disque du jeu" } })
        {
            if (dv[0] == null) continue;
            try
            {
                DriveInfo di = new DriveInfo(dv[0]);
                // Bytes are divided by 2^30 to give gigabytes.
                double freeGb = di.AvailableFreeSpace / 1073741824.0, totalGb = di.TotalSize / 1073741824.0;
                int level = freeGb < 5 ? 2 : (freeGb < 20 ? 1 : 0);
                // diskLevel tracks only the data or cache drive, never the separate game drive.
                if (dv[1] != "Disque du jeu") diskLevel = level;
                string adv = level == 2 ? "Presque plein. RedM a besoin de place pour son cache." : (level == 1 ? "Ça commence à manquer de place. Un vidage du cache aide." : "Largement assez.");
                r.Add(new DiagItem { Title = dv[1] + " (" + dv[0].TrimEnd('\\') + ")", Value = freeGb.ToString("0.0") + " Go libres sur " + totalGb.ToString("0") + " Go", Advice = adv, Level = level });
            }
            catch { r.Add(new DiagItem { Title = dv[1], Value = "Inconnu", Advice = "Impossible de lire l'espace disque.", Level = 1 }); }
        }

        // Mod and injector DLLs sitting in the game folder
        bool rsBlame = lastCause.IndexOf("ReShade", StringComparison.OrdinalIgnoreCase) >= 0;
        string modList = string.Join(", ", modFiles.Select(f => Path.GetFileName(f)).ToArray());
        r.Add(new DiagItem
        {
            Title = "Mods dans le dossier du jeu",
            Value = modFiles.Count == 0 ? "Aucun détecté" : modKind + " (" + modList + ")",
            Advice = modFiles.Count == 0 ? "Aucun mod graphique ni injecteur trouvé." : (modKind == "ReShade" ? (rsBlame ? "Lié au dernier plantage : désactive ReShade." : "ReShade s'accroche au rendu et peut faire planter. Tu peux le désactiver, c'est réversible.") : "Ce fichier s'injecte dans le jeu. S'il plante, retire ce fichier."),
            Level = modFiles.Count == 0 ? 0 : (rsBlame ? 2 : 1)
        });

        // RAM
        try
        {
            MemStat ms = new MemStat();
            if (GlobalMemoryStatusEx(ms))
            {
                double freeGb = ms.ullAvailPhys / 1073741824.0, totalGb = ms.ullTotalPhys / 1073741824.0;
                // Under 1.5 GB free is level 2 and under 3 GB is level 1. Under 8 GB total is
                // level 2 and under 12 GB is level 1. The item takes the higher of the two, so 16
                // GB total with 2 GB free gives level 1.
                int lvlFree = freeGb < 1.5 ? 2 : (freeGb < 3 ? 1 : 0);
                int lvlTotal = totalGb < 8 ? 2 : (totalGb < 12 ? 1 : 0);
                string adv = lvlTotal == 2 ? "Moins que le minimum conseillé pour le jeu (8 Go)." : (lvlFree == 2 ? "Presque plus de mémoire libre. Ferme d'autres programmes." : (lvlFree == 1 ? (running ? "Peu de mémoire libre, normal avec RedM ouvert." : "Peu de mémoire libre. Ferme les autres programmes.") : "Confortable."));
                r.Add(new DiagItem { Title = "Mémoire (RAM)", Value = freeGb.ToString("0.0") + " Go libres sur " + totalGb.ToString("0.0") + " Go", Advice = adv, Level = Math.Max(lvlFree, lvlTotal) });
            }
        }
        catch { }

        // Cache size
        double cacheGb = cache / 1073741824.0;
        // A cache above 20 GB is level 2 and above 8 GB is level 1.
        int cacheLevel = cacheGb > 20 ? 2 : (cacheGb > 8 ? 1 : 0);
        r.Add(new DiagItem { Title = "Taille du cache", Value = Theme.Fmt(cache), Advice = cacheLevel >= 1 ? "Un vidage libère de la place et règle beaucoup de bugs." : "Taille raisonnable.", Level = cacheLevel });

        // With no crashes, the crash age is set to 999 days, so age checks treat it as old.
        facts = new DiagFacts
        {
            DataFound = Directory.Exists(dataPath),
            CacheGb = cacheGb,
            CacheLevel = cacheLevel,
            DiskLevel = diskLevel,
            Overlays = overlays,
            LastCrash = reports.Count > 0 ? reports[0] : null,
            CrashAgeDays = crashes.Count > 0 ? (DateTime.Now - crashes[0].LastWriteTime).TotalDays : 999,
            LastCause = lastCause,
            ModFiles = modFiles,
            Channel = channel,
            IniPath = IniPath(),
            Reports = reports,
            GamePath = iv,
        };

        return r;
    }

    // One pass over the process list. Returns how many were stopped.
    private static int KillByNames(string[] names)
    {
        // Each match is killed and waited on for up to 2.5 s. The count goes up unless Kill or the
        // wait throws, even if the wait times out. Dispose runs either way.
        int n = 0;
        foreach (string nm in names)
        {
            foreach (Process p in Process.GetProcessesByName(nm))
            {
                try { p.Kill(); p.WaitForExit(2500); n++; } catch { }
                p.Dispose();
            }
        }
        return n;
    }
}
