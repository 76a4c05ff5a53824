/*
 * Lists RedM's cache folders, deletes the checked ones, starts RedM (optionally connecting to a
 * server), keeps up to four favourite servers with their live status, and paints the launch tab.
 * Reload fills the list, and StartSizing can measure folder sizes afterwards on a worker thread.
 * Clear confirms, closes RedM if needed, deletes on a worker thread, then reloads and optionally
 * calls LaunchCore. The busy flag keeps Clear and ReadyToPlay from overlapping, and reloadId lets
 * stale background results be dropped. Worker threads reach the UI only through Invoke, and favs
 * and srv are kept in step by AddServer, DeleteFav and RefreshServers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Threading;

internal partial class MainForm : Form
{
    /// <summary>
    /// With withSizes false, rows appear at once with size 0 and SizeKnown false, and StartSizing
    /// measures them afterwards.
    /// </summary>
    private void Reload(bool withSizes = true)
    {
        // Any running StartSizing thread captured the old id, so its UI callbacks now see a
        // mismatch and stop repainting.
        reloadId++;
        list.Items.Clear();
        // Reset so that a protected folder that no longer exists shows 0 rather than the previous
        // size.
        protectedSize = 0;
        bool exists = Directory.Exists(dataPath);
        btnOpen.Text = exists ? "Ouvrir le dossier" : "Choisir le dossier";
        btnOpen.Invalidate();
        // With no data folder the list stays empty, but Reset and UpdateButton still run so the
        // view and button match zero rows.
        if (!exists)
        {
            SetStatus("Dossier RedM introuvable. Va dans Paramètres pour le choisir.", Theme.Bad);
            list.Reset();
            UpdateButton();
            return;
        }
        // Saved checkbox states by folder name; names absent from it default to checked for cache
        // folders and unchecked for logs and crashes.
        var wanted = Program.LoadChecks();
        foreach (string path in Directory.GetDirectories(dataPath).OrderBy(x => x))
        {
            string name = Path.GetFileName(path);
            // The protected folder never becomes a row, so Clear can never select it; only its
            // size is kept for display, and the name match ignores case.
            if (name.Equals(protectedName, StringComparison.OrdinalIgnoreCase))
            {
                protectedSize = withSizes ? DirSize(path) : 0;
                continue;
            }
            bool chk; if (!wanted.TryGetValue(name, out chk)) chk = true;
            list.Items.Add(new RowItem { Path = path, Name = name, Desc = Describe(name), Size = withSizes ? DirSize(path) : 0, SizeKnown = withSizes, Checked = chk });
        }
        // logs and crashes sit in the parent of dataPath, not inside it.
        DirectoryInfo redm = Directory.GetParent(dataPath);
        if (redm != null)
            foreach (string extra in new[] { "logs", "crashes" })
            {
                string path = Path.Combine(redm.FullName, extra);
                if (!Directory.Exists(path)) continue;
                bool chk; if (!wanted.TryGetValue(extra, out chk)) chk = false;
                // ContentsOnly makes Clear empty these folders rather than delete them.
                list.Items.Add(new RowItem { Path = path, Name = extra, Desc = Describe(extra), Size = withSizes ? DirSize(path) : 0, SizeKnown = withSizes, Checked = chk, ContentsOnly = true });
            }
        list.Reset();
        UpdateButton();
        SetStatus("Prêt. Les cases cochées sont mémorisées.", Theme.Muted);
        if (!withSizes) StartSizing();
    }

    // Tailles calculées en arrière-plan (peut être lent sur une install avec des logs)
    private void StartSizing()
    {
        // Captured so the callbacks can tell whether a newer Reload has replaced the list.
        int id = reloadId;
        // The worker walks a copy of the list, but the RowItem objects are shared, so the sizes it
        // writes appear in the displayed rows.
        var items = list.Items.ToList();
        string prot = null;
        // Resolved before the thread starts; any error leaves prot null and the protected size is
        // simply not measured.
        try { prot = Directory.GetDirectories(dataPath).FirstOrDefault(d => Path.GetFileName(d).Equals(protectedName, StringComparison.OrdinalIgnoreCase)); } catch { }
        var th = new Thread(() =>
        {
            foreach (var it in items)
            {
                // Checked before each folder so closing the form ends the loop instead of calling
                // Invoke on a disposed form.
                if (IsDisposed) return;
                it.Size = DirSize(it.Path);
                it.SizeKnown = true;
                Invoke(new Action(() =>
                {
                    // After a newer Reload, sizes are still written to the old items, but nothing
                    // is repainted.
                    if (IsDisposed || reloadId != id) return;
                    list.Invalidate();
                    UpdateButton();
                }));
            }
            // The protected folder is measured last, after every listed row.
            if (!string.IsNullOrEmpty(prot))
            {
                long s = DirSize(prot);
                if (IsDisposed) return;
                Invoke(new Action(() =>
                {
                    if (IsDisposed || reloadId != id) return;
                    protectedSize = s;
                    Invalidate();
                }));
            }
        });
        // A background thread does not keep the process alive on exit, and the lower priority
        // keeps the UI responsive during disk scans.
        th.IsBackground = true;
        th.Priority = ThreadPriority.BelowNormal;
        th.Start();
    }

    // ---------------- Actions ----------------
    private static bool RedMRunningNow()
    {
        // The prefixes are lowercase and compared case-sensitively, so a match depends on
        // ProcessNames returning lowercase names; names starting with redmclean are excluded.
        foreach (string name in Native.ProcessNames())
            if ((name.StartsWith("redm") && !name.StartsWith("redmclean")) || name.StartsWith("citizenfx")) return true;
        return false;
    }

    // Processus RedM / CitizenFX du système
    private static List<Process> RedMProcesses()
    {
        // Same filter as RedMRunningNow, but case-insensitive and on Process objects so they can
        // be killed.
        return Process.GetProcesses().Where(p => (p.ProcessName.StartsWith("RedM", StringComparison.OrdinalIgnoreCase) && !p.ProcessName.StartsWith("RedMClean", StringComparison.OrdinalIgnoreCase)) || p.ProcessName.StartsWith("CitizenFX", StringComparison.OrdinalIgnoreCase)).ToList();
    }
    /// <summary>
    /// Returns true once no matching process remains; it blocks the calling thread for up to 40 ×
    /// 200 ms = 8 s of polling.
    /// </summary>
    private bool CloseRedM()
    {
        foreach (var p in RedMProcesses())
        {
            // Kill errors, such as a process already gone, are ignored; the polling below decides
            // the result.
            try { p.Kill(); } catch { }
            p.Dispose();
        }
        for (int i = 0; i < 40; i++)
        {
            if (!RedMRunningNow()) return true;
            Thread.Sleep(200);
        }
        // Final check after the last sleep, so a process that exits during it still counts as
        // closed.
        return !RedMRunningNow();
    }
    /// <summary>
    /// Empties dir but keeps the folder itself; the first failure throws, and Clear catches it.
    /// </summary>
    private static void DeleteContents(string dir)
    {
        // Attributes are reset to Normal so read-only files can be deleted.
        foreach (string file in Directory.GetFiles(dir)) { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
        foreach (string sub in Directory.GetDirectories(dir)) Directory.Delete(sub, true);
    }
    private void Clear(bool thenPlay, string server = null)
    {
        // Blocks a second clean, or a clean during ReadyToPlay's analysis, while a worker thread
        // is running.
        if (busy) return;
        var targets = list.Items.Where(x => x.Checked).ToList();
        if (targets.Count == 0) return;
        // Calcule le poids exact des dossiers pas encore mesurés
        foreach (var x in targets.Where(x => !x.SizeKnown))
        {
            x.Size = DirSize(x.Path);
            x.SizeKnown = true;
        }
        // Total computed before deletion; it is reported only when every target was removed.
        long freed = targets.Sum(x => x.Size);
        if (RedMRunningNow())
        {
            var r = Msg.Show(this, "RedM est ouvert.\n\nLe fermer maintenant ? Tout ce que tu fais dans le jeu sera interrompu.", "RedM est ouvert", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
            // DoEvents lets the status repaint before CloseRedM blocks the UI thread.
            SetStatus("Fermeture de RedM...", Theme.Accent); Application.DoEvents();
            if (!CloseRedM())
            {
                SetStatus("Impossible de fermer RedM. Ferme le jeu à la main puis réessaie.", Theme.Bad);
                return;
            }
        }

        var confirm = Msg.Show(this, "Supprimer " + targets.Count + " dossier(s) de cache ?\n\nLe dossier " + protectedName + " ne sera pas touché.", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;
        // Set here and cleared only in the Invoke callback once the worker finishes.
        busy = true;
        UpdateButton();
        SetStatus("Nettoyage en cours...", Theme.Accent);
        var th = new Thread(() =>
        {
            var failed = new List<string>();
            // Each target is attempted independently, so one locked folder does not stop the
            // others; its name goes into failed.
            foreach (var x in targets)
            {
                try
                {
                    if (x.ContentsOnly) DeleteContents(x.Path); else Directory.Delete(x.Path, true);
                }
                catch (Exception)
                {
                    failed.Add(x.Name);
                }
            }
            Invoke(new Action(delegate
            {
                busy = false;
                // Reloads with sizes so the list matches the disk after deletion; first, since the
                // reload sets its own status, which would hide the result below.
                Reload(true);
                if (failed.Count == 0)
                {
                    // History and last-clean time are recorded only on full success; after a
                    // partial failure nothing is recorded and thenPlay does not launch.
                    Program.LastClean = DateTime.Now;
                    Program.AddHistory(freed, "Manuel");
                    // allowRunning is true because any running RedM was closed above. With ok
                    // false, the status shows the freed amount followed by the launch error in the
                    // Bad colour.
                    if (thenPlay) { bool ok; string reached = LaunchCore(server, true, out ok); SetStatus(freed.Fmt() + " libéré. " + reached, ok ? Theme.Green : Theme.Bad); }
                    else { SetStatus(freed.Fmt() + " libéré. Le cache de RedM est propre.", Theme.Green); }
                }
                else SetStatus("Terminé, mais " + failed.Count + " dossier(s) n'ont pas pu être supprimés.", Theme.Bad);
            }));
        });
        th.IsBackground = true;
        th.Start();
    }
    /// <summary>
    /// Returns a status message; ok becomes true only when Process.Start does not throw.
    /// </summary>
    private string LaunchCore(string addr, bool allowRunning, out bool ok)
    {
        ok = false;
        string exe = RedMExe();
        if (exe == null) return "RedM.exe introuvable. Vérifie le dossier dans Paramètres.";
        bool wasRunning = RedMRunningNow();
        // A plain launch is refused while RedM runs, and a server join is refused unless the
        // caller allows a running instance.
        if (wasRunning && (addr == null || !allowRunning)) return "RedM est déjà ouvert.";
        try
        {
            var psi = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) };
            if (addr != null) psi.Arguments = "\"redm://connect/" + addr.Replace("\"", "") + "\"";
            Process.Start(psi);
            ok = true;
            if (addr != null) Program.LastServer = addr;
            // BeginInvoke defers Close until the current handler returns, so the caller can still
            // set its status.
            if (Program.CloseAfterLaunch) this.BeginInvoke(new Action(() => Close()));
            if (addr == null) return "RedM se lance...";
            return wasRunning ? "Changement de serveur demandé à RedM..." : "RedM se lance et rejoint le serveur...";
        }
        catch { return "RedM n'a pas pu se lancer."; }
    }
    private void LaunchRedM(string addr = null)
    {
        // Only a server join on a running game asks for confirmation; a plain launch goes to
        // LaunchCore, which refuses it.
        bool allowRunning = false;
        if (addr != null && RedMRunningNow())
        {
            if (Msg.Show(this, "RedM est déjà ouvert.\n\nChanger de serveur maintenant ? Tu seras déconnecté du serveur actuel.", "Rejoindre", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            allowRunning = true;
        }
        bool ok;
        string msg = LaunchCore(addr, allowRunning, out ok);
        SetStatus(msg, LaunchColor(ok, msg));
    }

    /// <summary>
    /// Warn is chosen by the word "déjà", which only the already-running refusal in LaunchCore
    /// contains; any other failure is Bad.
    /// </summary>
    private static Color LaunchColor(bool ok, string msg) { return ok ? Theme.Green : (msg.Contains("déjà") ? Theme.Warn : Theme.Bad); }

    // Rejoint un serveur : nettoyage préalable si l'option est activée, même si
    // RedM est déjà ouvert (dans ce cas il est fermé avant, demande de confirmation)
    private void JoinServer(string addr)
    {
        // Clear returns at once when nothing is checked, so in that case the join goes straight to
        // LaunchRedM.
        bool hasChecked = list.Items.Any(x => x.Checked);
        if (Program.CleanBeforeJoin && hasChecked) Clear(true, addr);
        else LaunchRedM(addr);
    }

    // "Prêt à jouer" : on analyse le cache et l'installation au lieu de lancer
    // un nettoyage à l'aveugle. Les analyses tournent en tâche de fond et on n'affiche
    // que les corrections utiles. RedM démarre une fois les corrections appliquées.
    private void ReadyToPlay()
    {
        if (busy) return;
        if (RedMExe() == null) { SetStatus("RedM.exe introuvable. Vérifie le dossier dans Paramètres.", Theme.Bad); return; }
        if (favs.Count == 0) { Msg.Show(this, "Ajoute d'abord un serveur dans Mes serveurs.", "Prêt à jouer", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Uses the last joined server if it is still a favourite, otherwise the first one.
        Fav fav = favs.FirstOrDefault(x => x.Addr == Program.LastServer) ?? favs[0];
        busy = true;
        UpdateButton();
        SetStatus("Analyse en cours...", Theme.Accent);
        string exe = RedMExe();
        // Also refreshes the redmRunning field that PaintLaunch reads.
        bool running = redmRunning = RedMRunningNow();
        var th = new Thread(() =>
        {
            // The analysis is refreshed first, so the fixes offered match the install as it is now.
            BuildDiagnostic(exe, running, DirSize(Path.Combine(dataPath, "cache")));
            var fixes = BuildFixes();
            Invoke(new Action(delegate
            {
                busy = false;
                // Back on the UI thread, busy is released before the fix list and dialog are
                // built.
                AfterReadyAnalysis(fav);
            }));
        });
        th.IsBackground = true;
        th.Start();
    }
    private void AfterReadyAnalysis(Fav fav)
    {
        // Only fixes marked Default are offered.
        var fixes = BuildFixes().Where(x => x.Default).ToList();
        string addr = fav.Addr;
        // Added last so it runs after the fixes; allowRunning is false, so if RedM is still open
        // the launch is refused and shown in the Warn colour.
        var launch = new FixAction { Title = "Lancer RedM et rejoindre " + fav.Name, Detail = "RedM démarre et se connecte directement à " + fav.Addr + ".", Default = true, Run = () => { bool ok; string r = LaunchCore(addr, false, out ok); SetStatus(r, LaunchColor(ok, r)); return r; } };
        fixes.Add(launch);
        // When launching is the only action, it runs directly without the dialog.
        if (fixes.Count == 1)
        {
            RunFixes(fixes, true);
            return;
        }
        using (var dlg = new FixDialog(fixes, "Prêt à jouer", "Voici ce que je vais faire avant de lancer le jeu. Décoche ce que tu veux sauter.", "C'est parti"))
        {
            if (dlg.ShowDialog(this) == DialogResult.OK)
                RunFixes(dlg.Selected, true);
            else SetStatus("Prêt.", Theme.Muted);
        }
    }

    // ---------------- Serveurs ----------------
    private void AddServer()
    {
        // The list is capped at four servers.
        if (favs.Count >= 4) { Msg.Show(this, "4 serveurs au maximum. Supprime un serveur pour en ajouter un autre.", "Mes serveurs", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using (var d = new ServerDialog())
        {
            if (d.ShowDialog(this) == DialogResult.OK)
            {
                favs.Add(new Fav { Name = d.ServerName, Addr = d.ServerAddr });
                // Creating the srv entry matters: RefreshServers only stores results for addresses
                // present in srv. Adding an existing address adds a second row that shares one srv
                // entry.
                srv[d.ServerAddr] = new SrvStatus();
                Program.SaveFavs(favs);
                RefreshServers();
                Invalidate();
            }
        }
    }
    private void DeleteFav(int i)
    {
        // Out-of-range indexes are ignored.
        if (i < 0 || i >= favs.Count) return;
        if (Msg.Show(this, "Retirer " + favs[i].Name + " de la liste ?", "Mes serveurs", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Removing the srv entry first makes any pending refresh result for this address be
        // dropped.
        srv.Remove(favs[i].Addr);
        favs.RemoveAt(i);
        Program.SaveFavs(favs);
        Invalidate();
    }

    // Statut d'un serveur : les adresses cfx.re/join passent par l'API Cfx,
    // les IP classiques par dynamic.json.
    private static SrvStatus QueryServer(string addr)
    {
        // Any unexpected exception, such as bad JSON or a non-numeric player count, leaves the
        // state unknown.
        var st = new SrvStatus { State = "unknown" };
        try
        {
            // Matches cfx.re/join/ followed by an alphanumeric code; any other address is treated
            // as host:port.
            var code = System.Text.RegularExpressions.Regex.Match(addr, @"cfx\.re/join/([A-Za-z0-9]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            object data;
            try
            {
                if (code.Success)
                    data = Program.Dig(Program.ParseJson(Program.Http(Program.CfxApi + code.Groups[1].Value, 6000)), "Data");
                else
                    data = Program.ParseJson(Program.Http("http://" + addr + "/dynamic.json", 4000));
            }
            catch (System.Net.WebException we)
            {
                var resp = we.Response as System.Net.HttpWebResponse;
                // A direct address reports offline for every web error; a join code reports
                // offline only on HTTP 404 and unknown when there is no response or any other
                // status.
                st.State = (resp == null || resp.StatusCode != System.Net.HttpStatusCode.NotFound) && code.Success ? "unknown" : "offline";
                return st;
            }
            // Cfx indique le nombre de joueurs dans Data.clients, dynamic.json dans clients
            object clients = Program.Dig(data, "clients");
            // The player cap is read from top-level sv_maxclients, or else from
            // vars.sv_maxClients.
            object max = Program.Dig(data, "sv_maxclients") ?? Program.Dig(data, "vars", "sv_maxClients");
            // A reply without clients leaves the state unknown.
            if (clients == null) return st;
            st.Clients = Convert.ToInt32(clients);
            // An unreadable cap is ignored, and the server still shows online with Max left unset.
            if (max != null) { try { st.Max = Convert.ToInt32(max); } catch { } }
            st.State = "online";
        }
        catch { }
        return st;
    }

    // Lance l'interrogation des serveurs en arrière-plan
    private void RefreshServers()
    {
        // Copy so favourites can be added or removed while the thread runs.
        var snapshot = favs.ToList();
        var th = new Thread(() =>
        {
            foreach (var f in snapshot)
            {
                SrvStatus s = QueryServer(f.Addr);
                // Feeds the 24-hour chart; the store keeps one point every 5 minutes at most.
                if (s.State == "online") Program.SavePlayers(f.Addr, s.Clients);
                // Checked on both sides of Invoke so the loop stops once the form is closed.
                if (IsDisposed) return;
                Invoke(new Action(() =>
                {
                    if (IsDisposed || !srv.ContainsKey(f.Addr)) return;
                    srv[f.Addr] = s;
                    // The row index is looked up again by reference in the current favs, so a row
                    // that moved since the snapshot repaints at its new place.
                    Invalidate(FavRect(Array.IndexOf(favs.ToArray(), f)));
                }));
                if (IsDisposed) return;
            }
        });
        th.IsBackground = true;
        th.Start();
    }

    // Rectangles des serveurs favoris
    private static Rectangle FavRect(int i) { return new Rectangle(X0, 304 + i * 64, CW, 56); }
    /// <summary>
    /// Rows start at y = 304, are 56 px tall and 64 px apart, so i = 2 starts at y = 432. Join is
    /// 110 px wide and ends 46 px before the row edge, leaving room for the 24 px delete box placed
    /// 36 px from the edge.
    /// </summary>
    private static Rectangle JoinRect(int i) { var r = FavRect(i); return new Rectangle(r.Right - 156, r.Y + 10, 110, 36); }
    private static Rectangle DelRect(int i) { var r = FavRect(i); return new Rectangle(r.Right - 36, r.Y + 16, 24, 24); }

    // Cibles de l'onglet Lancer RedM : vue détaillée, sinon bouton + lignes + interrupteurs
    private List<KeyValuePair<Rectangle, Action>> LaunchTargets()
    {
        // Pairs of clickable rectangle and action for the launch tab; the detail view offers only
        // Back and Join.
        var t = new List<KeyValuePair<Rectangle, Action>>();
        Action<Rectangle, Action> add = delegate (Rectangle r, Action a) { t.Add(new KeyValuePair<Rectangle, Action>(r, a)); };
        if (srvDetail >= 0 && srvDetail < favs.Count)
        {
            add(BackRect, delegate { srvDetail = -1; Invalidate(); });
            add(DetailJoin, delegate { JoinServer(favs[srvDetail].Addr); });
        }
        else
        {
            add(AddRect, delegate { AddServer(); });
            // k copies i so each delegate keeps its own index rather than the shared loop
            // variable.
            for (int i = 0; i < favs.Count; i++) { int k = i; add(JoinRect(k), delegate { JoinServer(favs[k].Addr); }); add(DelRect(k), delegate { DeleteFav(k); }); }
            // Whole-row targets are added after the Join and delete targets they enclose, so a
            // lookup taking the first matching rectangle reaches the buttons first.
            for (int i = 0; i < favs.Count; i++) { int k = i; add(FavRect(k), delegate { srvDetail = k; Invalidate(); }); }
            add(CleanRow, delegate { Program.CleanBeforeJoin = !Program.CleanBeforeJoin; Invalidate(); });
            add(LaunchCloseRect, delegate { Program.CloseAfterLaunch = !Program.CloseAfterLaunch; Invalidate(); });
        }
        return t;
    }

    // ---------------- Rendu ----------------
    // -- Onglet Lancer RedM
    private void PaintLaunch(Graphics g)
    {
        // Header card with a horizontal gradient from an accent-tinted card colour to the plain
        // card colour.
        var header = new RectangleF(X0, 96, CW, 100);
        using (var p = Theme.Round(header, Theme.CR + 4))
        using (var b = new LinearGradientBrush(header, Theme.Mix(Theme.Card, Theme.Accent, 0.16), Theme.Card, 0f))
        using (var pen = new Pen(Theme.Border))
        {
            g.FillPath(b, p);
            g.DrawPath(pen, p);
        }
        if (logoImg != null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(logoImg, 270, 114, 64, 64);
        }
        string exe = RedMExe();
        // Uses the cached flag rather than scanning processes on every paint.
        bool running = redmRunning;
        Color stateColor = exe == null ? Theme.Bad : (running ? Theme.Warn : Theme.Green);
        using (var bb = new SolidBrush(stateColor)) g.FillEllipse(bb, 352, 110, 12, 12);
        string stateText = exe == null ? "RedM introuvable" : (running ? "RedM est ouvert" : "RedM est fermé");
        Str(g, stateText, FH(14), Theme.Text, new RectangleF(372, 102, 494, 28), StringAlignment.Near, StringAlignment.Near, false);
        Str(g, exe ?? "Va dans Paramètres pour choisir le dossier de RedM.", FB(9), Theme.Muted, new RectangleF(352, 136, 514, 18), StringAlignment.Near, StringAlignment.Near, true);
        // Shows the latest status unless it is empty or starts with "Prêt"; in that case a default
        // line reflects whether the game is running.
        Color msgColor = statusText.Length > 0 && !statusText.StartsWith("Prêt") ? statusColor : (running ? Theme.Warn : Theme.Green);
        Str(g, statusText.Length > 0 && !statusText.StartsWith("Prêt") ? statusText : (running ? "Le bouton Lancer attend que le jeu soit fermé." : "Prêt à démarrer."), FB(9), msgColor, new RectangleF(352, 160, 514, 18), StringAlignment.Near, StringAlignment.Near, true);
        // The detail view replaces everything below the header.
        if (srvDetail >= 0 && srvDetail < favs.Count)
        {
            PaintServerDetail(g);
            return;
        }
        Str(g, "Mes serveurs", FH(11.5f), Theme.Text, new RectangleF(X0 + 2, 270, 300, 24), StringAlignment.Near, StringAlignment.Near, false);
        Chip(g, AddRect, "+  Ajouter un serveur", false, FB(9));
        if (favs.Count == 0) Str(g, "Aucun serveur. Ajoute le tien avec le bouton.", FB(10), Theme.Muted, new RectangleF(X0, 330, CW, 24), StringAlignment.Center, StringAlignment.Near, false);
        for (int i = 0; i < favs.Count; i++)
        {
            var f = favs[i];
            var r = FavRect(i);
            Box(g, r, Theme.CR + 2, Theme.Card, Theme.Border);
            Str(g, f.Name, FH(11), Theme.Text, new RectangleF(r.X + 22, r.Y + 8, 300, 22), StringAlignment.Near, StringAlignment.Near, true);
            Str(g, f.Addr, FB(8.5f), Theme.Muted, new RectangleF(r.X + 22, r.Y + 32, 300, 18), StringAlignment.Near, StringAlignment.Near, true);
            // A favourite without an srv entry is drawn with a fresh SrvStatus.
            SrvStatus s; if (!srv.TryGetValue(f.Addr, out s)) s = new SrvStatus();
            string stInfo; Color stColor;
            // Counts of 0 or 1 use the singular "joueur".
            if (s.State == "online") { stInfo = "En ligne, " + s.Clients + (s.Clients > 1 ? " joueurs" : " joueur"); stColor = Theme.Green; }
            else if (s.State == "offline") { stInfo = "Hors ligne"; stColor = Theme.Bad; }
            else if (s.State == "unknown") { stInfo = "Statut indisponible"; stColor = Theme.Muted; }
            else { stInfo = "Vérification..."; stColor = Theme.Muted; }
            using (var bb = new SolidBrush(stColor)) g.FillEllipse(bb, r.X + 340, r.Y + 22, 11, 11);
            Str(g, stInfo, FB(9.5f), stColor, new RectangleF(r.X + 358, r.Y + 8, r.Width - 358 - 170, 40), StringAlignment.Near, StringAlignment.Center, true);
            var jr = JoinRect(i);
            using (var p = Theme.Round(jr, Theme.BR))
            using (var b = new SolidBrush(Theme.Accent)) g.FillPath(b, p);
            Str(g, "Rejoindre", FH(10), Theme.OnAccent, jr, StringAlignment.Center, StringAlignment.Center, false);
            var dr = DelRect(i);
            // The delete cross is two diagonals inset 7 px from each corner of the box.
            using (var pen = new Pen(Theme.Muted, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) { g.DrawLine(pen, dr.X + 7, dr.Y + 7, dr.Right - 7, dr.Bottom - 7); g.DrawLine(pen, dr.X + 7, dr.Bottom - 7, dr.Right - 7, dr.Y + 7); }
        }
        Box(g, CleanRow, Theme.CR, Theme.Card, Theme.Border);
        Str(g, "Vider le cache avant de rejoindre un serveur", FB(10), Theme.Text, new RectangleF(X0 + 20, CleanRow.Y, CW - 40 - 60, CleanRow.Height), StringAlignment.Near, StringAlignment.Center, false);
        Switch(g, new RectangleF(CleanRow.Right - 20 - 40, CleanRow.Y + 6, 40, 22), Program.CleanBeforeJoin);
        // Interrupteur : fermer la fenêtre juste après avoir lancé RedM
        Box(g, LaunchCloseRect, Theme.CR, Theme.Card, Theme.Border);
        Str(g, "Fermer la fenêtre après le lancement", FB(10), Theme.Text, new RectangleF(X0 + 20, LaunchCloseRect.Y, CW - 40 - 60, LaunchCloseRect.Height), StringAlignment.Near, StringAlignment.Center, false);
        Switch(g, new RectangleF(LaunchCloseRect.Right - 20 - 40, LaunchCloseRect.Y + 6, 40, 22), Program.CloseAfterLaunch);
    }
}
