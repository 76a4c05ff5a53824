using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

/// <summary>État de la fenêtre, sa construction, ses zones cliquables, la zone de notification et les tâches de fond.</summary>
internal partial class MainForm : Form
{
    /// <summary>
    /// X0 + CW = 892 is the right edge shared by the content zones (TimeRect ends at 572 + 320 =
    /// 892), which leaves 28 px of the 920 px window free.
    /// </summary>
    const int X0 = 248, CW = 644, SW = 220, FormW = 920, FormH = 660;
    /// <summary>Le sous-dossier de data que le programme ne supprime jamais.</summary>
    const string protectedName = "game-storage";

    /// <summary>
    /// NavNames, PageTitles and PageSubs are read by page index, so all three must keep the same
    /// order and length (8).
    /// </summary>
    static readonly string[] NavNames = { "Nettoyage", "Lancer RedM", "Automatique", "Planification", "Diagnostic", "Historique", "Paramètres", "À propos" };
    static readonly string[] PageTitles = { "Nettoyage du cache", "Lancer RedM", "Vidage automatique", "Planification", "Diagnostic", "Historique", "Paramètres", "À propos" };
    static readonly string[] PageSubs =
    {
        "Coche les dossiers à vider. Le dossier " + protectedName + " n'est jamais touché.",
        "Tes serveurs favoris, leur état et le lancement du jeu.",
        "Vide le cache tout seul quand RedM se ferme.",
        "Choisis quand le cache est vidé, une fois ou régulièrement.",
        "Ce qui peut faire planter RedM sur ce PC, et comment le corriger.",
        "Les vidages faits par le programme et la place libérée.",
        "Dossier de RedM, raccourci, mises à jour, décors et langue.",
        "Le programme et ses liens.",
    };
    /// <summary>
    /// Monday comes first here.
    /// </summary>
    static readonly string[] DayNames = { "Lun", "Mar", "Mer", "Jeu", "Ven", "Sam", "Dim" };
    static readonly string[] RecNames = { "Une seule fois", "Tous les N jours", "Certains jours", "Chaque mois" };
    static readonly string[] Presets = { "03:00", "08:00", "12:00", "20:00" };
    /// <summary>Nom des programmes qui s'accrochent à l'affichage du jeu et leurs processus, le premier servant à les repérer.</summary>
    static readonly Dictionary<string, string[]> OverlayProcs = new Dictionary<string, string[]>
    {
        { "Steam", new[] { "steam", "steamwebhelper" } }, { "Discord", new[] { "Discord" } }, { "OBS Studio", new[] { "obs64", "obs32" } },
        { "MSI Afterburner", new[] { "MSIAfterburner" } }, { "RivaTuner", new[] { "RTSS" } }, { "Overwolf", new[] { "Overwolf" } },
    };
    /// <summary>Processus (minuscules) et nom de ces programmes.</summary>
    static readonly string[][] OverlayApps = OverlayProcs.Select(p => new[] { p.Value[0].ToLowerInvariant(), p.Key }).ToArray();

    // Zones cliquables des pages.
    static readonly Rectangle WinRowRect = new Rectangle(X0, 396, CW, 72), AlertRowRect = new Rectangle(X0, 480, CW, 72);
    static readonly Rectangle SeasonRow = new Rectangle(X0, 502, CW, 66), LangRow = new Rectangle(X0, 580, CW, 60);
    static readonly Rectangle CalRect = new Rectangle(X0, 96, 310, 320), TimeRect = new Rectangle(572, 96, 320, 320);
    static readonly Rectangle RecRect = new Rectangle(X0, 428, CW, 118), SumRect = new Rectangle(X0, 556, CW, 80);
    /// <summary>
    /// These are offset from TimeRect, giving the hour block at (652, 290) and the minute block at
    /// (752, 290).
    /// </summary>
    static readonly Rectangle HourBlock = new Rectangle(TimeRect.X + 80, TimeRect.Y + 194, 60, 86), MinuteBlock = new Rectangle(TimeRect.X + 180, TimeRect.Y + 194, 60, 86);
    static readonly Rectangle PrevRect = new Rectangle(CalRect.X + 12, CalRect.Y + 12, 30, 30), NextRect = new Rectangle(CalRect.Right - 42, CalRect.Y + 12, 30, 30);
    static readonly Rectangle MinusRect = new Rectangle(RecRect.X + 106, RecRect.Y + 76, 30, 30), PlusRect = new Rectangle(RecRect.X + 180, RecRect.Y + 76, 30, 30);
    static readonly Rectangle SwitchRect = new Rectangle(SumRect.Right - 68, SumRect.Y + 16, 46, 26);
    static readonly Rectangle AddRect = new Rectangle(X0 + CW - 200, 266, 200, 30), BackRect = new Rectangle(X0, 266, 120, 30), DetailJoin = new Rectangle(X0 + CW - 170, 568, 170, 40);
    static readonly Rectangle CleanRow = new Rectangle(X0, 562, CW, 34), LaunchCloseRect = new Rectangle(X0, 602, CW, 34);
    static readonly Rectangle DiagBar = new Rectangle(896, 96, 18, 510);
    Rectangle UpdatePill { get { return new Rectangle(20, ClientSize.Height - 52, 180, 28); } }
    /// <summary>La bannière d'annonce, sous les pages : la fenêtre grandit d'autant.</summary>
    Rectangle BannerRect { get { return new Rectangle(X0, FormH, CW, banner != null && banner.Rich ? 82 : 42); } }
    /// <summary>
    /// The button moves right (106 instead of 58) to make room when the banner has a picture.
    /// </summary>
    Rectangle BannerBtn { get { Rectangle r = BannerRect; return new Rectangle(r.X + (banner != null && banner.Pic != null ? 106 : 58), r.Bottom - 44, 190, 34); } }
    Rectangle BannerClose { get { Rectangle r = BannerRect; return new Rectangle(r.Right - 40, r.Y + 7, 28, 28); } }
    bool BannerHasBtn { get { return banner != null && banner.HasButton; } }

    void ReleaseCapture() { Capture = false; }
    /// <summary>
    /// DefWndProc hands the message straight to the default window procedure, so this form's own
    /// WndProc override never sees it.
    /// </summary>
    IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam) { Message m = Message.Create(hWnd, msg, (IntPtr)wParam, (IntPtr)lParam); DefWndProc(ref m); return m.Result; }
    [DllImport("kernel32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool GlobalMemoryStatusEx([In, Out] MemStat stat);

    readonly EventWaitHandle showEvt = Program.ShowEvt;
    NotifyIcon tray;
    List<KeyValuePair<ToolStripItem, string>> trayKeys;
    System.Windows.Forms.Timer watchTimer, animTimer, netTimer;
    bool quitting, busy, diagBusy, crashBusy, crashNotified, openFixAfterDiag, reshadeAsked, diagDrag, inAnim, baseDirty = true, wasRunning, redmRunning;
    /// <summary>
    /// -1 in hoverNav and srvDetail means nothing is hovered and no server detail is open.
    /// </summary>
    int page, hoverNav = -1, srvDetail = -1, themeIdx, netTicks, reloadId, fwCooldown;
    Plan plan = Program.LoadPlan();
    DateTime? cleanAt;
    DateTime calMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    string dataPath = Program.DataPath, statusText = "", updateStatus = "", updateVersion, updateUrl, updateExeUrl, updateSha;
    Color statusColor = Theme.Muted;
    long protectedSize;
    readonly FolderList list = new FolderList();
    readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
    Announcement banner;
    readonly List<Fav> favs = Program.LoadFavs();
    readonly Dictionary<string, SrvStatus> srv = new Dictionary<string, SrvStatus>();
    readonly Image logoImg = LoadImage("logo.png"), bellevioImg = LoadImage("emblem.png");
    readonly List<DiagItem> diag = new List<DiagItem>();
    DiagFacts facts;
    float diagScroll, animT;
    readonly List<Flake> flakes = new List<Flake>();
    readonly List<Spark> sparks = new List<Spark>();
    readonly List<Bt> bats = new List<Bt>();
    readonly Random snowRnd = new Random();
    Bitmap baseCache;
    readonly FlatButton btnClear, btnPlay, btnRefresh, btnOpen, btnClearHist, btnReady, btnLaunch, btnLaunchClean, btnDiagFix, btnDiagRefresh, btnDiagCopy, btnDiagCrash,
        btnBrowse, btnDetect, btnOpenS, btnShortcut, btnCheck, btnLangFr, btnLangEn, btnSite, btnDiscord;

    public MainForm()
    {
        Text = "RedM Clean";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(FormW, FormH);
        DoubleBuffered = true;
        list.Bounds = new Rectangle(X0, 222, CW, 226);
        list.ItemChanged += ItemChanged;
        Controls.Add(list);
        btnClear = Btn("Vider le cache", BtnKind.Primary, new Rectangle(X0, 546, 220, 44), DoClear);
        btnPlay = Btn("Vider et jouer", BtnKind.Secondary, new Rectangle(X0 + 228, 546, 150, 44), DoClearAndPlay);
        btnRefresh = Btn("Actualiser", BtnKind.Secondary, new Rectangle(X0 + 386, 546, 110, 44), DoReload);
        btnOpen = Btn("Ouvrir le dossier", BtnKind.Secondary, new Rectangle(X0 + 504, 546, 140, 44), DoOpen);
        btnClearHist = Btn("Effacer l'historique", BtnKind.Secondary, new Rectangle(X0 + CW - 196, 110, 176, 36), DoClearHist);
        btnReady = Btn("Prêt à jouer", BtnKind.Primary, new Rectangle(X0, 208, 208, 44), delegate { ReadyToPlay(); });
        btnLaunch = Btn("Lancer RedM", BtnKind.Secondary, new Rectangle(X0 + 218, 208, 208, 44), delegate { LaunchRedM(); });
        btnLaunchClean = Btn("Vider puis lancer", BtnKind.Secondary, new Rectangle(X0 + 436, 208, 208, 44), delegate { Clear(true); });
        btnDiagFix = Btn("Corriger automatiquement", BtnKind.Primary, new Rectangle(X0, 614, 190, 38), delegate { FixClicked(); });
        btnDiagRefresh = Btn("Relancer l'analyse", BtnKind.Secondary, new Rectangle(X0 + 198, 614, 142, 38), delegate { RunDiagnostic(); });
        btnDiagCopy = Btn("Copier le rapport", BtnKind.Secondary, new Rectangle(X0 + 348, 614, 134, 38), delegate { CopyReport(); });
        btnDiagCrash = Btn("Pourquoi ça plante ?", BtnKind.Secondary, new Rectangle(X0 + 490, 614, 154, 38),
            delegate { Msg.Show(this, ExplainCrashes(), "Pourquoi RedM plante", MessageBoxButtons.OK, MessageBoxIcon.Information); });
        btnBrowse = Btn("Parcourir", BtnKind.Secondary, new Rectangle(270, 180, 120, 36), DoBrowse);
        btnDetect = Btn("Détecter", BtnKind.Secondary, new Rectangle(400, 180, 120, 36), DoForget);
        btnOpenS = Btn("Ouvrir", BtnKind.Secondary, new Rectangle(530, 180, 120, 36), DoOpenFolder);
        btnShortcut = Btn("Créer le raccourci", BtnKind.Secondary, new Rectangle(X0 + CW - 220, 262, 200, 40), DoShortcut);
        btnCheck = Btn("Vérifier", BtnKind.Secondary, new Rectangle(X0 + CW - 220, 360, 200, 40), DoUpdate);
        btnLangFr = Btn("Français", BtnKind.Primary, new Rectangle(X0 + CW - 260, LangRow.Y + 14, 116, 34), DoFrench);
        btnLangEn = Btn("English", BtnKind.Secondary, new Rectangle(X0 + CW - 136, LangRow.Y + 14, 116, 34), delegate { ChangeLang(false); });
        btnSite = Btn("Site web", BtnKind.Primary, new Rectangle(X0 + 122, 420, 190, 44), delegate { OpenUrl(Program.SiteUrl); });
        btnDiscord = Btn("Discord", BtnKind.Secondary, new Rectangle(X0 + 332, 420, 190, 44), delegate { OpenUrl(Program.DiscordUrl); });
        Btn("", BtnKind.Close, new Rectangle(FormW - 46, 12, 34, 30), DoClose);
        Btn("", BtnKind.Minimize, new Rectangle(FormW - 84, 12, 34, 30), DoMinimize);
        // Each favourite gets one status entry keyed by address, so two favourites with the same
        // address share one entry.
        foreach (Fav f in favs) srv[f.Addr] = new SrvStatus();
        ApplyTheme(Program.SeasonIndex());
        SetupTray();
        StartWatcher();
        // Une minute par tic : NetTick compte les tics pour ses contrôles espacés.
        netTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        netTimer.Tick += delegate { NetTick(); };
        netTimer.Start();
        ShowPage(0);
    }

    FlatButton Btn(string text, BtnKind kind, Rectangle bounds, EventHandler click)
    {
        FlatButton b = new FlatButton { Text = text, Kind = kind, Bounds = bounds };
        b.Click += click;
        Controls.Add(b);
        return b;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Les travaux de fond répondent par Invoke : ils partent une fois la fenêtre créée.
        Reload(false);
        RefreshServers();
        CheckUpdate(false);
        FetchAnnouncements();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Tant qu'un vidage automatique, un planning ou les alertes en ont besoin, fermer range la
        // fenêtre dans la zone de notification ; sinon le programme quitte.
        if (!quitting && KeepAlive && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            UpdateTray();
            return;
        }
        // From here on, any further close request quits instead of hiding, and the tray icon is
        // removed so it does not linger.
        quitting = true;
        if (tray != null) tray.Visible = false;
        base.OnFormClosing(e);
    }

    bool KeepAlive { get { return Program.AutoMode != 0 || plan.Enabled || Program.CrashAlerts; } }

    void UpdateTray() { if (tray != null) tray.Visible = KeepAlive; }

    void RelabelTray() { foreach (KeyValuePair<ToolStripItem, string> k in trayKeys) k.Key.Text = L.T(k.Value); }

    void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    // ---------------- Vidages automatiques et planifiés
    /// <summary>Travail de fond d'AutoClean : supprime, note l'historique, puis l'affiche.</summary>
    void CleanTargets(string source, List<RowItem> targets, long freed)
    {
        int failed = 0;
        foreach (RowItem x in targets)
        {
            // A failed deletion is only counted. The other folders are still processed.
            try { if (x.ContentsOnly) DeleteContents(x.Path); else Directory.Delete(x.Path, true); }
            catch { failed++; }
        }
        // Comme pour les autres vidages, seul un vidage complet compte dans l'historique.
        if (failed == 0) { Program.LastClean = DateTime.Now; Program.AddHistory(freed, source); }
        // Without a window handle BeginInvoke cannot run, so busy is cleared here, or every later
        // clean would stay blocked.
        if (!WaitHandleCreated()) { busy = false; return; }
        BeginInvoke(new Action(delegate
        {
            busy = false;
            Reload(true);
            if (failed == 0) SetStatus(source + " : " + freed.Fmt() + " libéré.", Theme.Green);
            else SetStatus("Terminé, mais " + failed + " dossier(s) n'ont pas pu être supprimés.", Theme.Bad);
        }));
    }

    void PlanChanged()
    {
        // Les échéances dues sont celles qui suivent l'activation : l'activer ne rattrape pas le passé.
        if (!plan.Enabled) plan.Done = DateTime.MinValue;
        else if (plan.Done == DateTime.MinValue) plan.Done = DateTime.Now;
        Program.SavePlan(plan);
        UpdateTray();
        Invalidate();
    }

    string NextText()
    {
        DateTime? n = plan.Next();
        return n != null ? n.Value.ToString(L.DateLong, L.Culture) : "Aucune date à venir";
    }

    void RunScheduled()
    {
        // Done is stamped before cleaning so the same due date does not fire again if the clean is
        // slow or fails.
        plan.Done = DateTime.Now;
        Program.SavePlan(plan);
        AutoClean("Planifié");
        Invalidate();
    }

    // ---------------- Corrections
    string CloseProcs(string[] names)
    {
        int n = KillByNames(names);
        return n > 0 ? n + " processus fermé(s)" : "rien à fermer";
    }

    /// <summary>Vide les dossiers cochés (les journaux seulement avec withLogs) ; rend les octets libérés.</summary>
    long CleanRedM(bool withLogs)
    {
        long freed = 0;
        // With withLogs false, rows flagged ContentsOnly are skipped. The size is measured before
        // deleting, and it is added only if the deletion succeeds.
        foreach (RowItem it in list.Items.Where(x => x.Checked && (withLogs || !x.ContentsOnly)).ToList())
        {
            long s = DirSize(it.Path);
            try { if (it.ContentsOnly) DeleteContents(it.Path); else Directory.Delete(it.Path, true); freed += s; }
            catch { }
        }
        // Unlike CleanTargets, a partial clean still goes into the history, as long as something
        // was freed.
        if (freed > 0) { Program.LastClean = DateTime.Now; Program.AddHistory(freed, "Correction"); }
        return freed;
    }

    /// <summary>Niveau du cache relevé par le dernier diagnostic : 0 normal, 1 gros, 2 énorme.</summary>
    int CacheLevel() { DiagFacts f = facts; return f != null ? f.CacheLevel : 0; }

    void OpenUrl(string url) { new OpenPageFix { url = url }.Run(); }

    // ---------------- Mises à jour
    /// <summary>Lit version.json sur le site : version, url de l'exe, sha256 et page facultative.</summary>
    void RunUpdateCheck(bool manual)
    {
        string version = null, exe = null, sha = null, pageUrl = null, status;
        try
        {
            // The changing t parameter makes every request a new URL, so a cache cannot answer
            // with an old copy.
            object v = Program.ParseJson(Program.Http(Program.SiteUrl + "version.json?t=" + DateTime.UtcNow.Ticks, 6000));
            version = Convert.ToString(Program.Dig(v, "version"));
            Version latest;
            if (Version.TryParse(version, out latest) && latest > Assembly.GetExecutingAssembly().GetName().Version)
            {
                exe = Convert.ToString(Program.Dig(v, "url"));
                // A relative path is joined onto the site root: "/files/a.exe" becomes SiteUrl +
                // "files/a.exe". The "http" test also lets https addresses through unchanged.
                if (exe.Length > 0 && !exe.StartsWith("http")) exe = Program.SiteUrl + exe.TrimStart('/');
                sha = Convert.ToString(Program.Dig(v, "sha256"));
                pageUrl = Convert.ToString(Program.Dig(v, "page"));
                status = "La version " + version + " est disponible.";
            }
            else { version = null; status = manual ? "Tu as déjà la dernière version." : ""; }
        }
        catch { status = manual ? "Impossible de joindre le site pour vérifier." : ""; }
        // If the window is gone, the result is dropped.
        if (!WaitHandleCreated()) return;
        BeginInvoke(new Action(delegate
        {
            if (version != null)
            {
                updateVersion = version; updateExeUrl = exe; updateSha = sha;
                // Convert.ToString gives "" for a missing value, so a page left out of the file
                // falls back to the site root.
                updateUrl = pageUrl.Length > 0 ? pageUrl : Program.SiteUrl;
                btnCheck.Text = "Installer la version " + version;
            }
            updateStatus = status;
            Invalidate(true);
        }));
    }

    /// <summary>Télécharge l'exe, vérifie son SHA-256, le met à la place du programme et relance.</summary>
    void DownloadUpdate(string url, string sha, string exePath, string tmp)
    {
        string error = null;
        try
        {
            using (WebClient wc = new WebClient()) wc.DownloadFile(url, tmp);
            string got;
            using (SHA256 h = SHA256.Create())
            using (FileStream fs = File.OpenRead(tmp))
                got = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "");
            if (!got.Equals(sha.Trim(), StringComparison.OrdinalIgnoreCase))
                error = "Le fichier téléchargé ne correspond pas à l'empreinte attendue. Rien n'a été installé.";
            else
            {
                // Un exe en cours d'exécution peut être renommé : l'ancien est mis de côté et effacé au prochain démarrage.
                if (File.Exists(exePath + ".old")) File.Delete(exePath + ".old");
                // The running exe is moved aside before the new one takes its name.
                File.Move(exePath, exePath + ".old");
                File.Move(tmp, exePath);
            }
        }
        catch (Exception ex) { error = "La mise à jour a échoué : " + ex.Message; }
        // On success the temp file has already been moved into place, so it is only removed after
        // an error.
        if (error != null) try { File.Delete(tmp); } catch { }
        if (!WaitHandleCreated()) return;
        BeginInvoke(new Action(delegate
        {
            busy = false;
            if (error != null) { updateStatus = error; SetStatus(error, Theme.Bad); Msg.Show(this, error, "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The new exe is started before this one exits, and quitting is set so OnFormClosing
            // does not hide the window to the tray instead of quitting.
            Process.Start(exePath);
            quitting = true;
            Application.Exit();
        }));
    }
}
