/*
 * Runs the main window's behaviour around its drawing: the notification-area icon and menu, a
 * timer that watches whether RedM is running, automatic and scheduled cleaning, themes, a banner
 * for announcements fetched from the site, page switching, mouse handling, update installation and
 * button states. Background threads fetch data or do long work, then hand their results back with
 * BeginInvoke. The busy flag blocks a second clean or update while a worker runs. The page index
 * decides which controls show and which screen areas react to the mouse. wasRunning and cleanAt
 * carry RedM's running state from one timer tick to the next.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    /// <summary>
    /// Builds the tray menu and icon and starts a thread that brings the window back each time
    /// showEvt is signalled.
    /// </summary>
    void SetupTray()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        ToolStripItem itemOpen = menu.Items.Add("Ouvrir", null, delegate { ShowFromTray(); });
        ToolStripMenuItem startItem = new ToolStripMenuItem("Démarrer avec Windows");
        startItem.CheckOnClick = true;
        startItem.Checked = Program.StartWithWindows;
        startItem.Click += delegate
        {
            if (Program.StartWithWindows) Program.RemoveStartup();
            else Program.AddStartup();
            // CheckOnClick has already flipped the mark, so it is read back from
            // Program.StartWithWindows. The box then shows the real setting even if AddStartup or
            // RemoveStartup left it unchanged.
            startItem.Checked = Program.StartWithWindows;
        };
        menu.Items.Add(startItem);
        menu.Items.Add(new ToolStripSeparator());
        ToolStripItem itemQuit = menu.Items.Add("Quitter", null, delegate
        {
            // quitting is set and the icon hidden before Application.Exit, so no stale icon is
            // left in the notification area.
            quitting = true;
            tray.Visible = false;
            Application.Exit();
        });
        // Each menu item is kept with its French label, so RelabelTray can set texts again when
        // the language changes.
        trayKeys = new List<KeyValuePair<ToolStripItem, string>>();
        trayKeys.Add(new KeyValuePair<ToolStripItem, string>(itemOpen, "Ouvrir"));
        trayKeys.Add(new KeyValuePair<ToolStripItem, string>(startItem, "Démarrer avec Windows"));
        trayKeys.Add(new KeyValuePair<ToolStripItem, string>(itemQuit, "Quitter"));
        RelabelTray();

        tray = new NotifyIcon();
        tray.Text = "RedM Clean";
        tray.ContextMenuStrip = menu;
        // If the icon cannot be taken from the executable, the tray entry simply has no icon.
        try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }
        tray.DoubleClick += delegate { ShowFromTray(); };
        tray.BalloonTipClicked += delegate
        {
            // A balloon raised for a crash opens the diagnostic page (4) and sets
            // openFixAfterDiag. Any other balloon only shows the window.
            if (crashNotified) { crashNotified = false; ShowFromTray(); ShowPage(4); openFixAfterDiag = true; }
            else ShowFromTray();
        };
        // The icon is shown only when KeepAlive is true.
        tray.Visible = KeepAlive;
        // WaitOne blocks until another part of the program sets showEvt. The window is then shown
        // on the UI thread. If BeginInvoke throws, for example because the window handle is gone,
        // the thread ends.
        Thread listener = new Thread(delegate()
        {
            while (showEvt.WaitOne())
            {
                try { BeginInvoke((Action)ShowFromTray); }
                catch { return; }
            }
        });
        // As a background thread it does not keep the process alive after the window closes.
        listener.IsBackground = true;
        listener.Start();
    }

    /// <summary>Lit RedM toutes les 3 s pour le voyant, les alertes, l'auto et le planning.</summary>
    void StartWatcher()
    {
        // The starting state is read first, so a RedM that is already open is not taken as a fresh
        // launch on the first tick.
        wasRunning = RedMRunningNow();
        watchTimer = new System.Windows.Forms.Timer();
        watchTimer.Interval = 3000;
        watchTimer.Tick += delegate(object sender, EventArgs e)
        {
            // The watcher polls every 3 s while the window is visible and every 6 s while it sits
            // in the tray.
            int want = Visible ? 3000 : 6000;
            if (watchTimer.Interval != want) watchTimer.Interval = want;
            int mode = Program.AutoMode;
            // The process check is skipped when auto mode is off, no plan is set, crash alerts are
            // off and the servers page is not on screen.
            if (mode == 0 && !plan.Enabled && !Program.CrashAlerts && !(Visible && page == 1)) return;
            bool running = RedMRunningNow();
            if (running != redmRunning)
            {
                redmRunning = running;
                // Only the servers page (1) shows the running light, so it alone is repainted when
                // the state changes.
                if (page == 1) Invalidate();
            }
            if (Program.CrashAlerts) CheckCrash();
            // A scheduled clean starts only when RedM is closed and no other work is running. The
            // tick then returns so it does not also start an automatic clean.
            if (plan.Enabled && !busy && !running)
            {
                DateTime? slot = plan.Next();
                if (slot.HasValue && slot.Value <= DateTime.Now) { RunScheduled(); wasRunning = running; return; }
            }
            // With auto mode off, any pending clean is dropped.
            if (mode == 0) { wasRunning = running; cleanAt = null; return; }
            if (busy) { wasRunning = running; return; }
            if (mode == 1)
            {
                // Example for mode 1: one tick sees RedM running and the next sees it closed, so
                // cleanAt is set 6 s ahead. The clean fires on the first later tick at or past
                // that time. If RedM is seen running again before then, cleanAt is cleared and
                // nothing happens.
                if (wasRunning && !running) cleanAt = DateTime.Now.AddSeconds(6);
                if (running) cleanAt = null;
                if (cleanAt.HasValue && DateTime.Now >= cleanAt.Value)
                {
                    cleanAt = null;
                    AutoClean("Automatique");
                }
            }
            // Modes other than 0 and 1 only update wasRunning here.
            wasRunning = running;
        };
        watchTimer.Start();
    }

    /// <summary>Vide les dossiers cochés sans rien demander, pour la veille de RedM.</summary>
    void AutoClean(string source)
    {
        // With no data folder there is nothing to clean.
        if (!Directory.Exists(dataPath)) return;
        // Rows are reloaded so the checked set and its sizes are current before the clean.
        Reload(true);
        // The checked rows are copied into a list, so the worker acts on this fixed set even if
        // the list changes later.
        List<RowItem> targets = list.Items.Where(delegate(RowItem x) { return x.Checked; }).ToList();
        if (targets.Count == 0) return;
        // freed is the sum of sizes measured before any file is removed.
        long freed = targets.Sum(delegate(RowItem x) { return x.Size; });
        // busy is set and the buttons refreshed before the worker starts, so the user cannot start
        // a second clean at the same time.
        busy = true;
        UpdateButton();
        Thread worker = new Thread(delegate() { CleanTargets(source, targets, freed); });
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>Change le comportement, avec l'avertissement de lancement plus long pour le vide auto.</summary>
    void SetMode(int mode)
    {
        // Choosing the current mode does nothing.
        if (mode == Program.AutoMode) return;
        // Any mode other than 0 needs a Yes in the dialog. Any other answer leaves the mode
        // unchanged.
        if (mode != 0)
        {
            string msg = "Dès que RedM se ferme, les dossiers cochés seront vidés sans te demander.\n\nLe lancement suivant sera plus long, car RedM retélécharge ce qu'il faut.";
            DialogResult go = Msg.Show(this, msg + "\n\nLe programme reste actif dans la zone de notification, près de l'horloge.\n\nActiver ?", "Vidage automatique", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (go != DialogResult.Yes) return;
            Program.AutoMode = mode;
            UpdateTray();
            // The running state is read again here. An automatic clean then needs a close seen
            // after this point.
            wasRunning = RedMRunningNow();
        }
        else
        {
            Program.AutoMode = 0;
            UpdateTray();
            // Turning auto mode off also drops any clean still pending.
            cleanAt = null;
        }
        Invalidate();
    }

    /// <summary>
    /// Reads an embedded resource by its manifest name. Any failure, including a missing resource,
    /// gives null.
    /// </summary>
    static Image LoadImage(string name)
    {
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream stream = asm.GetManifestResourceStream(name))
            {
                return Image.FromStream(stream);
            }
        }
        catch { return null; }
    }

    /// <summary>Change le thème, vide les polices en cache, recalcule le contour arrondi et redessine.</summary>
    void ApplyTheme(int i)
    {
        int n = Skin.All.Length;
        // The index wraps into 0..n-1 even when it is negative. With n = 4, i = -1 gives ((-1 + 4)
        // % 4) = 3 and i = 5 gives 1.
        themeIdx = ((i % n) + n) % n;
        Theme.Apply(Skin.All[themeIdx]);
        // Fonts in the cache are disposed and removed, so they are created again for the new
        // theme.
        foreach (Font f in fonts.Values) f.Dispose();
        fonts.Clear();
        BackColor = Theme.Bg;
        UpdateRegion();
        UpdateAnim();
        // Passing true also repaints child controls.
        Invalidate(true);
    }

    /// <summary>Ramène la fenêtre à l'écran si elle déborde sous la barre des tâches.</summary>
    void EnsureFits()
    {
        try
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // Only overflow at the bottom is corrected, and the top edge never moves above the
            // work area. Example: a work area from 0 to 1040 and a window of height 700 whose
            // bottom is at 1100 gives Top = max(0, 340) = 340.
            if (Bottom > work.Bottom) Top = Math.Max(work.Top, work.Bottom - Height);
        }
        catch { }
    }

    /// <summary>Arrondi extérieur du formulaire, à sa taille courante.</summary>
    void UpdateRegion()
    {
        // A Region has a fixed shape, so this must run again after every size change or the
        // corners will be cut in the wrong places.
        using (GraphicsPath path = Theme.Round(new RectangleF(0, 0, Width, Height), Theme.WR))
        {
            Region = new Region(path);
        }
    }

    /// <summary>Affiche (ou retire) la bannière de mise à jour du site, en agrandissant la fenêtre.</summary>
    void SetBanner(Announcement a)
    {
        banner = a;
        // Without a banner the height is FormH. A plain banner adds 52 (42 + 10) and a rich one
        // adds 92 (82 + 10).
        int h = FormH + (a != null ? (a.Rich ? 82 : 42) + 10 : 0);
        // The size, region and position change only when the height really changes.
        if (ClientSize.Height != h)
        {
            ClientSize = new Size(FormW, h);
            UpdateRegion();
            EnsureFits();
        }
        Invalidate(true);
    }

    /// <summary>Vérifie en arrière-plan s'il y a une annonce sur le site.</summary>
    void FetchAnnouncements()
    {
        // Picks the first usable announcement on a background thread. The banner is set on the UI
        // thread.
        Thread th = new Thread(delegate()
        {
            Announcement pick = null;
            try
            {
                // The ticks value makes each URL different, so no cached copy of the JSON is
                // returned. The call waits at most 5000 ms.
                var json = Program.Http(Program.SiteUrl + "annonces.json?t=" + DateTime.UtcNow.Ticks, 5000);
                object[] anns = Program.Dig(Program.ParseJson(json), "annonces") as object[];
                if (anns != null)
                    foreach (object it in anns)
                    {
                        Dictionary<string, object> d = it as Dictionary<string, object>;
                        if (d == null || !d.ContainsKey("texte")) continue;
                        // With no id, the text itself identifies the announcement for the seen
                        // list.
                        string id = d.ContainsKey("id") ? Convert.ToString(d["id"]) : Convert.ToString(d["texte"]);
                        if (Program.AnnouncementSeen(id)) continue;
                        // An end date with no time parses as midnight. It is moved one day later,
                        // so the announcement lasts through its last day. Past end dates are
                        // skipped.
                        DateTime endAt; if (d.ContainsKey("fin") && DateTime.TryParse(Convert.ToString(d["fin"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out endAt)) { if (endAt.TimeOfDay == TimeSpan.Zero) endAt = endAt.AddDays(1); if (endAt < DateTime.Now) continue; }
                        // An announcement whose start date is still ahead is skipped.
                        DateTime startAt; if (d.ContainsKey("debut") && DateTime.TryParse(Convert.ToString(d["debut"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out startAt) && startAt > DateTime.Now) continue;
                        Func<string, string> f = key => d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key]) : null;
                        // Fields left out become null, except the level, which defaults to "info",
                        // and the link, which defaults to an empty string.
                        pick = new Announcement { Id = id, Text = f("texte"), TextEn = f("texte_en"), Level = f("niveau") ?? "info", Link = f("lien") ?? "", Button = f("bouton"), ButtonEn = f("bouton_en"), Server = Program.NormalizeAddr(f("serveur")) };
                        string img = f("image");
                        // The image is downloaded on this same background thread, before the
                        // banner appears.
                        if (!string.IsNullOrEmpty(img)) pick.Pic = LoadAnnouncementImage(img);
                        break;
                    }
            }
            catch { return; }
            // Only a found announcement is shown. When nothing qualifies, a banner already on
            // screen stays. The catch covers a form that has already closed.
            try { BeginInvoke((Action)delegate { if (pick != null) SetBanner(pick); }); }
            catch { }
        });
        th.IsBackground = true;
        th.Start();
    }

    /// <summary>Image d'annonce réduite à un carré 128x128, ou null si rien n'a pu être lu.</summary>
    static Image LoadAnnouncementImage(string img)
    {
        try
        {
            // A relative path is joined to the site's base URL after its leading slashes are
            // removed.
            string url = img.StartsWith("http") ? img : Program.SiteUrl + img.TrimStart('/');
            // An image is loaded only from the same host as the site. Any other host gives null.
            if (new Uri(url).Host != new Uri(Program.SiteUrl).Host) return null;
            // ServicePointManager settings are process-wide, so this switches TLS 1.2 on for every
            // later web request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 6000;
            req.UserAgent = "RedMClean";
            using (WebResponse resp = req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[8192];
                int r;
                long total = 0;
                while ((r = rs.Read(buf, 0, buf.Length)) > 0)
                {
                    total += r;
                    // A download larger than 2,000,000 bytes is abandoned and gives null.
                    if (total > 2000000) return null;
                    ms.Write(buf, 0, r);
                }
                ms.Position = 0;
                using (Image src = Image.FromStream(ms))
                {
                    int sz = 128;
                    Bitmap bmp = new Bitmap(sz, sz);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // The larger of the two scale factors fills the square and crops the
                        // excess. Example: a 256x128 source gets scale max(0.5, 1) = 1 and is
                        // drawn at x = -64, so its middle 128 columns show.
                        float scale = Math.Max(sz / (float)src.Width, sz / (float)src.Height);
                        float w = src.Width * scale, h = src.Height * scale;
                        g.DrawImage(src, (sz - w) / 2f, (sz - h) / 2f, w, h);
                    }
                    return bmp;
                }
            }
        }
        catch { return null; }
    }

    void NetTick()
    {
        // On every 30th call the seasonal theme is checked and announcements are fetched again.
        netTicks++;
        if (netTicks % 30 == 0)
        {
            int s = Program.SeasonIndex(); if (s != themeIdx) ApplyTheme(s);
        }
        // Servers are refreshed on every call while the servers page is visible, and otherwise on
        // every fifth call.
        if ((Visible && page == 1) || netTicks % 5 == 0) RefreshServers();
        if (netTicks % 30 == 0) FetchAnnouncements();
    }

    /// <summary>Couleur d'une annonce selon son niveau.</summary>
    static Color LevelColor(string level)
    {
        // French and English level names are both accepted. Any other level, including null, gets
        // the accent colour.
        if (level == "alerte" || level == "alert") return Theme.Bad;
        if (level == "attention" || level == "warn") return Theme.Warn;
        return Theme.Accent;
    }

    /// <summary>Bannière d'annonce : liseré, image ou pastille, texte, bouton et croix de fermeture.</summary>
    void DrawBanner(Graphics g)
    {
        Color c = LevelColor(banner.Level);
        Rectangle r = BannerRect;
        // The card background is the card colour mixed 16% toward the level colour, with a
        // semi-transparent border in that colour.
        Box(g, r, Theme.CR, Theme.Mix(Theme.Card, c, 0.16), Color.FromArgb(150, c));
        using (GraphicsPath bar = Theme.Round(new RectangleF(r.X + 10, r.Y + 9, 4, r.Height - 18), 2f))
        using (SolidBrush b = new SolidBrush(c))
            g.FillPath(b, bar);

        float textX = 58;
        if (banner.Pic != null)
        {
            // The picture is a square whose side is the banner height minus 18. It is clipped to
            // rounded corners and the graphics state is restored afterwards.
            RectangleF pic = new RectangleF(r.X + 26, r.Y + 9, r.Height - 18, r.Height - 18);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (GraphicsPath clip = Theme.Round(pic, 8f))
            {
                GraphicsState state = g.Save();
                g.SetClip(clip, CombineMode.Intersect);
                g.DrawImage(banner.Pic, pic);
                g.Restore(state);
            }
            // The text then starts 16 px after the picture. Without a picture it starts at 58,
            // just after the 22 px dot at offset 26.
            textX = 26 + pic.Width + 16;
        }
        else
        {
            RectangleF dot = new RectangleF(r.X + 26, r.Y + 10, 22, 22);
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, dot);
            Str(g, "!", FH(11f), Theme.OnAccent, dot, StringAlignment.Center, StringAlignment.Center, false);
        }

        // In English the French text is used when there is no English text. The button label below
        // works the same way.
        string text = L.Fr ? banner.Text : banner.TextEn ?? banner.Text;
        // A rich banner with a button keeps its bottom 56 px for the button.
        float textH = banner.Rich && BannerHasBtn ? r.Height - 56 : r.Height - 6;
        Str(g, text, FB(9.5f), Theme.Text, new RectangleF(r.X + textX, r.Y + 3, r.Width - textX - 50f, textH), StringAlignment.Near, StringAlignment.Center, false);

        if (BannerHasBtn)
        {
            string label = L.Fr ? banner.Button : banner.ButtonEn ?? banner.Button;
            // With no label given, a server link gets a join label and anything else gets an open
            // label.
            if (string.IsNullOrEmpty(label)) label = banner.Server != null ? "Rejoindre le serveur" : "Ouvrir";
            Rectangle btn = BannerBtn;
            using (GraphicsPath path = Theme.Round(btn, Theme.BR))
            using (SolidBrush b = new SolidBrush(c))
                g.FillPath(b, path);
            Str(g, label, FH(10f), Theme.OnAccent, btn, StringAlignment.Center, StringAlignment.Center, false);
        }

        using (Pen pen = new Pen(Theme.Muted, 1.8f))
        {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            // The cross is drawn 8 px wide around a point 14 px inside the close area.
            float cx = BannerClose.X + 14, cy = BannerClose.Y + 14;
            g.DrawLine(pen, cx - 4, cy - 4, cx + 4, cy + 4);
            g.DrawLine(pen, cx - 4, cy + 4, cx + 4, cy - 4);
        }
    }

    /// <summary>Change de page, affiche ou masque les contrôles, met l'affichage à jour.</summary>
    void ShowPage(int p)
    {
        page = p;
        // Each page change resets the diagnostic scroll.
        diagScroll = 0;
        bool home = p == 0;
        bool srv = p == 1;
        bool diag = p == 4;
        bool hist = p == 5;
        bool cfg = p == 6;
        bool ext = p == 7;
        btnDiagFix.Visible = btnDiagRefresh.Visible = btnDiagCopy.Visible = btnDiagCrash.Visible = diag;
        // The diagnostic runs again every time its page is opened.
        if (diag) RunDiagnostic();
        btnReady.Visible = btnLaunch.Visible = btnLaunchClean.Visible = srv;
        // Leaving the servers page clears the selected server.
        if (!srv) srvDetail = -1;
        if (srv) { redmRunning = RedMRunningNow(); RefreshServers(); }
        if (p == 4) redmRunning = RedMRunningNow();
        list.Visible = btnClear.Visible = btnPlay.Visible = btnRefresh.Visible = btnOpen.Visible = home;
        btnClearHist.Visible = hist;
        btnBrowse.Visible = btnDetect.Visible = btnOpenS.Visible = btnShortcut.Visible = btnCheck.Visible = btnLangFr.Visible = btnLangEn.Visible = cfg;
        btnDiscord.Visible = btnSite.Visible = ext;
        // The settings buttons are refreshed only when the settings page opens.
        if (cfg) RefreshSettings();
        Invalidate(true);
    }

    /// <summary>Langue : libellés du menu et des réglages mis à jour, puis tout est redessiné.</summary>
    void ChangeLang(bool fr)
    {
        L.Set(fr);
        RelabelTray();
        // The clean button's text holds a size, written in the units of the language.
        UpdateButton();
        RefreshSettings();
        Invalidate(true);
    }

    /// <summary>État des boutons de langue et du raccourci.</summary>
    void RefreshSettings()
    {
        // The active language gets the primary style and the other one the secondary style.
        btnLangFr.Kind = L.Fr ? BtnKind.Primary : BtnKind.Secondary;
        btnLangEn.Kind = L.Fr ? BtnKind.Secondary : BtnKind.Primary;
        btnLangFr.Invalidate();
        btnLangEn.Invalidate();
        bool exists = Program.ShortcutExists;
        btnShortcut.Text = exists ? "Raccourci déjà créé" : "Créer le raccourci";
        // Once the shortcut exists, its button is disabled.
        btnShortcut.Enabled = !exists;
        btnShortcut.Invalidate();
    }

    static Rectangle NavRect(int i)
    {
        // Rows are 46 px tall and repeat every 52 px, so a 6 px gap separates them. Row i starts
        // at y = 104 + 52i.
        return new Rectangle(12, 104 + i * 52, 196, 46);
    }

    int NavIndexAt(Point p)
    {
        // Gives the first row under the point, or -1 in the gaps and outside the list.
        for (int i = 0; i < NavNames.Length; i++) if (NavRect(i).Contains(p)) return i;
        return -1;
    }

    static Rectangle OptRect(int i)
    {
        // Option cards are 84 px tall and repeat every 96 px.
        return new Rectangle(X0, 96 + i * 96, CW, 84);
    }

    static int ModeOf(int i)
    {
        // The first card maps to mode 0 and every other card to mode 1.
        return i == 0 ? 0 : 1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // The checks run in order and the first match returns. Closing the banner marks it
            // seen, so later fetches skip it.
            if (banner != null && BannerClose.Contains(e.Location)) { Program.MarkAnnouncementSeen(banner.Id); SetBanner(null); return; }
            if (banner != null && BannerHasBtn && BannerBtn.Contains(e.Location))
            {
                if (banner.Server != null) JoinServer(banner.Server);
                else if (!string.IsNullOrEmpty(banner.Link) && banner.Link.StartsWith("http")) { try { Process.Start(banner.Link); } catch { } }
                return;
            }
            if (banner != null && BannerRect.Contains(e.Location))
            {
                if (!string.IsNullOrEmpty(banner.Link) && banner.Link.StartsWith("http")) { try { Process.Start(banner.Link); } catch { } }
                return;
            }
            int nav = NavIndexAt(e.Location);
            if (nav >= 0) { ShowPage(nav); return; }
            // On the settings page the season row toggles seasonal decor, then the matching theme
            // is applied.
            if (page == 6 && SeasonRow.Contains(e.Location)) { Program.SeasonalDecor = !Program.SeasonalDecor; ApplyTheme(Program.SeasonIndex()); return; }
            // A press on the scrollbar starts a drag. OnMouseMove follows it and OnMouseUp ends
            // it.
            if (page == 4 && DiagMax() > 0 && DiagBar.Contains(e.Location)) { diagDrag = true; SetDiagFromY(e.Y); return; }
            if (updateUrl != null && UpdatePill.Contains(e.Location)) { InstallUpdate(); return; }
            if (page == 2)
            {
                for (int i = 0; i < 2; i++) if (OptRect(i).Contains(e.Location)) { SetMode(ModeOf(i)); return; }
                if (WinRowRect.Contains(e.Location)) { Program.StartWithWindows = !Program.StartWithWindows; Invalidate(); return; }
                if (AlertRowRect.Contains(e.Location)) { ToggleCrashAlerts(); return; }
            }
            if (page == 3)
                foreach (KeyValuePair<Rectangle, Action> tg in PlanTargets())
                    if (tg.Key.Contains(e.Location)) { tg.Value(); return; }
            if (page == 1)
                foreach (KeyValuePair<Rectangle, Action> tg in LaunchTargets())
                    if (tg.Key.Contains(e.Location)) { tg.Value(); return; }
            // The draggable strip is the top 56 px to the right of the sidebar and the top 90 px
            // over the sidebar.
            if ((e.Y < 56 && e.X >= SW) || (e.Y < 90 && e.X < SW))
            {
                // Déplacement de la fenêtre par sa barre du haut.
                ReleaseCapture();
                // 0xA1 is WM_NCLBUTTONDOWN and 2 is HTCAPTION, so Windows handles the press as a
                // drag on a title bar.
                SendMessage(Handle, 0xA1, 2, 0);
            }
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Any button release ends a scrollbar drag.
        diagDrag = false;
        base.OnMouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // While dragging, the position only moves the scroll and the cursor is left alone.
        if (diagDrag) { SetDiagFromY(e.Y); return; }
        int nav = NavIndexAt(e.Location);
        // The hand cursor marks the same areas that OnMouseDown reacts to. The banner body counts
        // only when it has a link.
        bool hand = nav >= 0
            || (updateUrl != null && UpdatePill.Contains(e.Location))
            || (banner != null && (BannerClose.Contains(e.Location) || (BannerHasBtn && BannerBtn.Contains(e.Location)) || (!string.IsNullOrEmpty(banner.Link) && BannerRect.Contains(e.Location))));
        if (page == 2)
        {
            for (int i = 0; i < 2; i++) if (OptRect(i).Contains(e.Location)) hand = true;
            if (WinRowRect.Contains(e.Location) || AlertRowRect.Contains(e.Location)) hand = true;
        }
        if (page == 3)
            foreach (KeyValuePair<Rectangle, Action> tg in PlanTargets())
                if (tg.Key.Contains(e.Location)) { hand = true; break; }
        if (page == 1)
            foreach (KeyValuePair<Rectangle, Action> tg in LaunchTargets())
                if (tg.Key.Contains(e.Location)) { hand = true; break; }
        if (page == 6 && SeasonRow.Contains(e.Location)) hand = true;
        Cursor = hand ? Cursors.Hand : Cursors.Default;
        if (nav != hoverNav)
        {
            hoverNav = nav;
            // Only the navigation strip is repainted when the hovered row changes.
            Invalidate(new Rectangle(0, 90, SW, 300));
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (page == 0 && list.Visible && list.Bounds.Contains(e.Location))
        {
            list.ScrollBy(e.Delta);
            return;
        }
        if (page == 4)
        {
            // One wheel notch of 120 scrolls 60 px. The result is kept between 0 and DiagMax.
            diagScroll = Math.Max(0f, Math.Min(DiagMax(), diagScroll - e.Delta / 2f));
            Invalidate(new Rectangle(240, 92, 684, 520));
            return;
        }
        if (page == 3)
        {
            int step = e.Delta > 0 ? 1 : -1;
            // Hours wrap around the clock, so 23 goes up to 0 and 0 goes down to 23.
            if (HourBlock.Contains(e.Location)) { plan.Hour = (plan.Hour + step + 24) % 24; PlanChanged(); return; }
            // Minutes move by 5 and wrap, so 55 goes up to 0 and 0 goes down to 55. A minute off
            // that grid, such as 58, goes up to 3.
            if (MinuteBlock.Contains(e.Location)) { plan.Minute = (plan.Minute + step * 5 + 60) % 60; PlanChanged(); return; }
        }
        base.OnMouseWheel(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // The hover highlight is cleared when the pointer leaves the window.
        if (hoverNav != -1)
        {
            hoverNav = -1;
            Invalidate(new Rectangle(0, 90, SW, 300));
        }
        base.OnMouseLeave(e);
    }

    /// <summary>Ouvre le dossier data dans l'explorateur, ou demande où il se trouve.</summary>
    void OpenOrBrowse()
    {
        // The path is quoted so folders with spaces open correctly. With no folder, the user is
        // asked to pick one.
        if (Directory.Exists(dataPath)) Process.Start("explorer.exe", "\"" + dataPath + "\"");
        else BrowseFolder();
    }

    void BrowseFolder()
    {
        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
        {
            dlg.Description = "Choisis le dossier data de RedM (celui qui contient game storage)";
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // The chosen folder is saved before the list is reloaded from it.
                Program.SavePath(dlg.SelectedPath);
                dataPath = dlg.SelectedPath;
                Reload(true);
                Invalidate();
            }
        }
    }

    /// <summary>Recherche de mise à jour en arrière-plan.</summary>
    void CheckUpdate(bool manual)
    {
        // The manual flag is passed on to RunUpdateCheck.
        Thread th = new Thread(delegate() { RunUpdateCheck(manual); });
        th.IsBackground = true;
        th.Start();
    }

    /// <summary>Installe la mise à jour trouvée, seulement si son empreinte peut être vérifiée.</summary>
    void InstallUpdate()
    {
        // The call is ignored when no update is known or while other work is running.
        if (updateUrl == null || busy) return;
        // Without a hash the download cannot be checked, so the site is opened instead.
        if (string.IsNullOrEmpty(updateSha))
        {
            Msg.Show(this, "Cette mise à jour ne peut pas être vérifiée automatiquement.\n\nTélécharge la nouvelle version depuis la page du site.", "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Information);
            try { Process.Start(Program.SiteUrl); }
            catch { }
            return;
        }
        DialogResult go = Msg.Show(this, "Installer la version " + updateVersion + " ?\n\nLe programme va se fermer puis se rouvrir tout seul.", "Mise à jour", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (go != DialogResult.Yes) return;
        string exePath = Application.ExecutablePath;
        // The new executable is downloaded next to the current one, with ".new" added to its name.
        string tmp = exePath + ".new";
        // The fields are copied to locals, so the worker uses the values from this moment even if
        // a later check changes them.
        string url = updateExeUrl;
        string sha = updateSha;
        busy = true;
        SetStatus("Téléchargement de la mise à jour...", Theme.Accent);
        Thread worker = new Thread(delegate() { DownloadUpdate(url, sha, exePath, tmp); });
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>RedM.exe deux niveaux au-dessus du dossier data, ou null.</summary>
    string RedMExe()
    {
        try
        {
            // Example: a data path A\B\C leads to A\RedM.exe. A path too short for two parents, or
            // any error, gives null.
            DirectoryInfo parent = Directory.GetParent(dataPath);
            DirectoryInfo root = parent == null ? null : parent.Parent;
            if (root == null) return null;
            string exe = Path.Combine(root.FullName, "RedM.exe");
            return File.Exists(exe) ? exe : null;
        }
        catch { return null; }
    }

    static string Describe(string name)
    {
        // Folder names are matched without regard to case. Unknown names get a generic
        // description.
        switch (name.ToLowerInvariant())
        {
            case "cache": return "Fichiers temporaires du client";
            case "nui-storage": return "Données des interfaces des serveurs";
            case "server-cache": return "Ressources téléchargées des serveurs";
            case "server-cache-priv": return "Ressources privées des serveurs";
            case "logs": return "Journaux du client, vidés seulement si tu coches";
            case "crashes": return "Rapports de plantage, vidés seulement si tu coches";
            default: return "Dossier de cache";
        }
    }

    static long DirSize(string dir)
    {
        long total = 0;
        try
        {
            // Files that cannot be read are skipped. An error during enumeration stops the walk
            // and returns the total counted so far.
            foreach (FileInfo f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try { total += f.Length; }
                catch { }
            }
        }
        catch { }
        return total;
    }

    void SetStatus(string text, Color color)
    {
        statusText = text;
        statusColor = color;
        Invalidate();
    }

    /// <summary>Texte et état des boutons selon la sélection et la présence de RedM.exe.</summary>
    void UpdateButton()
    {
        // The total counts only checked rows and is shown with Theme.Fmt.
        long size = list.Items.Where(delegate(RowItem x) { return x.Checked; }).Sum(delegate(RowItem x) { return x.Size; });
        int count = list.Items.Count(delegate(RowItem x) { return x.Checked; });
        btnClear.Enabled = !busy && count > 0;
        btnClear.Text = count > 0 ? "Vider le cache  (" + Theme.Fmt(size) + ")" : "Vider le cache";
        btnClear.Invalidate();
        // Play needs at least one checked row, a RedM.exe and no running work.
        btnPlay.Enabled = !busy && count > 0 && RedMExe() != null;
        btnPlay.Invalidate();
        // Plain launch needs only RedM.exe and stays enabled while work is running.
        btnLaunch.Enabled = RedMExe() != null;
        btnLaunch.Invalidate();
        btnReady.Enabled = !busy && RedMExe() != null;
        btnReady.Invalidate();
        btnLaunchClean.Enabled = !busy && count > 0 && RedMExe() != null;
        btnLaunchClean.Invalidate();
    }
}
