/*
 * Builds a list of repair actions from the latest diagnostic snapshot, lets the user pick them in
 * a dialog, and runs the chosen ones on a background thread while `busy` blocks a second run. It
 * also polls for new crash dump files, asks once about removing a detected graphics mod, and
 * explains the crash history or copies it as text. BuildFixes reads the shared `facts` and the
 * checked cleanup rows, and each Run delegate captures the values it needs at build time.
 * CheckCrash advances Program.CrashSeen before starting a CrashWatch thread, so the same dump is
 * not handled twice. The rest paints the scrolled diagnostic cards, their scrollbar and summary
 * pill, and the themed decorations.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.VisualBasic.FileIO;

partial class MainForm : Form
{
    /// <summary>
    /// Deletes each target folder, or only its contents when ContentsOnly is set, after closing the
    /// game if it is running. Any folder whose name matches protectedName, ignoring case, is
    /// skipped. `freed` only adds up folders whose delete returned. The last clean time and the
    /// history are written only when nothing failed. For example, with 3 targets where one throws,
    /// the result is "2 dossier(s) vidés, 1 en échec." and no history is written.
    /// </summary>
    string CleanForFix(List<RowItem> targets)
    {
        // If the game cannot be closed, nothing is deleted and this message becomes the action's
        // result.
        if (RedMRunningNow()) { if (!CloseRedM()) return "impossible de fermer RedM, ferme le jeu à la main."; }
        long freed = 0; int done = 0, failed = 0;
        foreach (RowItem it in targets)
        {
            if (Path.GetFileName(it.Path).Equals(protectedName, StringComparison.OrdinalIgnoreCase)) continue;
            // The size is read before deleting, because it can no longer be measured once the
            // folder is gone. A cached Size is used when SizeKnown is set.
            long s = it.SizeKnown ? it.Size : DirSize(it.Path);
            // `done` and `freed` only grow after the delete returns. An exception from either
            // branch counts as a failure and the loop moves on to the next folder.
            try { if (it.ContentsOnly) { DeleteContents(it.Path); } else Directory.Delete(it.Path, true); done++; freed += s; }
            catch { failed++; }
        }
        // An empty or fully skipped target list also lands here and records a clean of 0 bytes.
        if (failed == 0) { Program.LastClean = DateTime.Now; Program.AddHistory(freed, "Correction"); }
        return failed == 0 ? "cache vidé, " + Theme.Fmt(freed) + " libérés." : done + " dossier(s) vidés, " + failed + " en échec.";
    }

    // La liste est construite des faits du diagnostic : on ne propose que ce
    // qui colle. Chaque action dit son effet avant qu'on décoche.
    List<FixAction> BuildFixes()
    {
        List<FixAction> fixes = new List<FixAction>();
        // Reads the shared field once, so every check below sees the same snapshot.
        DiagFacts f = facts;
        if (f == null) return fixes;

        // The body runs through Invoke on the form's thread because it changes dataPath and
        // reloads the form. The delegate's string comes back as the action result.
        if (!f.DataFound)
            fixes.Add(new FixAction { Title = "Retrouver le dossier de RedM", Detail = "Détection automatique du dossier de cache.", Default = true,
                Run = () => (string)Invoke((Func<string>)delegate
                {
                    // Clears the saved path before reading Program.DataPath again, then reloads.
                    // The message depends only on whether the resulting folder exists.
                    Program.ForgetSavedPath(); dataPath = Program.DataPath; Reload(false);
                    return Directory.Exists(dataPath) ? "dossier RedM retrouvé." : "toujours introuvable, choisis le dossier dans Paramètres.";
                }) });

        foreach (string lbl in f.Overlays)
        {
            // Labels with no entry in OverlayProcs are skipped, so only overlays with known
            // process names get an action. `procs` is declared inside the loop, so each delegate
            // keeps its own array.
            string[] procs; if (!OverlayProcs.TryGetValue(lbl, out procs)) continue;
            // A case-insensitive substring test of the label against the last crash cause. A null
            // cause is treated as empty, which gives false.
            bool cause = (f.LastCause ?? "").IndexOf(lbl, StringComparison.OrdinalIgnoreCase) >= 0;
            fixes.Add(new FixAction { Title = "Fermer " + lbl + (cause ? " (lié au dernier plantage)" : ""),
                Detail = lbl == "Steam" && IsSteamGame(f.GamePath)
                    ? "Si ton jeu se lance par Steam, il vaut mieux désactiver sa superposition (Paramètres, En jeu) que de le fermer."
                    : "Ferme ce programme pour libérer le jeu. Pense à désactiver aussi sa superposition dans ses réglages.",
                // Pour Steam on ne coche pas par défaut : fermer Steam peut empêcher le jeu de se lancer.
                Default = cause && !(lbl == "Steam" && IsSteamGame(f.GamePath)),
                Run = delegate
                {
                    // The closing and the cleanup happen when the action runs, not when the list
                    // is built. That is why the cache conditions below are checked again at that
                    // moment.
                    string fermes = CloseProcs(procs);
                    // Après avoir fermé un logiciel le cache est encore verrouillé : on nettoie dès maintenant
                    // quand c'est possible, sinon la correction n'a quasiment aucun effet.
                    string net = "";
                    // Cleans only if the cache level is at least 1, the game is no longer running
                    // and the data folder exists. Math.Max then keeps a negative return from
                    // showing as a negative size.
                    if (CacheLevel() >= 1 && !RedMRunningNow() && dataPath != null && Directory.Exists(dataPath))
                    {
                        long got = CleanRedM(false);
                        net = " Cache vidé (" + Theme.Fmt(Math.Max(0, got)) + ").";
                    }
                    return fermes + "." + net;
                } });
        }

        if (f.ModFiles.Count > 0)
        {
            // Copies the mod file list now, so the action deletes exactly the files shown in
            // Detail even if `facts` is replaced later.
            List<string> files = f.ModFiles.ToList();
            // Looks in the last crash cause for the same name as the CrashAnalyzer.ReShade flag. A
            // match makes the action checked by default and tags its title.
            bool cause = (f.LastCause ?? "").IndexOf("ReShade", StringComparison.OrdinalIgnoreCase) >= 0;
            fixes.Add(new FixAction { Title = "Supprimer " + (CrashAnalyzer.ReShade ? "ReShade" : "le mod du jeu") + (cause ? " (lié au dernier plantage)" : ""),
                Detail = "Envoie " + string.Join(", ", files.Select(x => Path.GetFileName(x)).ToArray()) + " à la Corbeille, tu peux le restaurer. Tes réglages et shaders ne sont pas touchés.",
                Default = cause,
                Run = delegate
                {
                    int ok = 0;
                    // Counts only the files that DeleteToRecycle reports as actually gone.
                    foreach (string p in files) if (DeleteToRecycle(p)) ok++;
                    return ok + " fichier(s) envoyés à la Corbeille.";
                } });
        }

        // Offered only for the beta or canary channel, compared without case, and only when the
        // ini path is known. It is never checked by default, and Run is bound to a
        // StableChannelFix that holds that path.
        if (f.Channel != null && (f.Channel.Equals("beta", StringComparison.OrdinalIgnoreCase) || f.Channel.Equals("canary", StringComparison.OrdinalIgnoreCase)) && f.IniPath != null)
        {
            fixes.Add(new FixAction { Title = "Passer RedM sur le canal stable", Detail = "Le canal " + f.Channel + " est plus récent mais parfois instable. RedM retéléchargera ses fichiers au prochain lancement.",
                Default = false, Run = new StableChannelFix { ini = f.IniPath }.Run });
        }

        // Takes the rows checked in the cleanup list at build time. Unchecking them later does not
        // change this action.
        List<RowItem> targets = list.Items.Where(x => x.Checked).ToList();
        // A crash counts as fresh when it is under 7 days old and not flagged ThirdParty. For
        // example, a 3-day-old game crash offers the cache action even at CacheLevel 0, as long as
        // some rows are checked.
        bool crashFresh = f.LastCrash != null && f.CrashAgeDays < 7 && !f.LastCrash.ThirdParty;
        if ((f.CacheLevel >= 1 || crashFresh) && targets.Count > 0)
            fixes.Add(new FixAction { Title = "Vider le cache", Detail = targets.Count + " dossier(s) coché(s) dans Nettoyage. RedM sera fermé s'il est ouvert. Le dossier " + protectedName + " n'est pas touché.",
                Default = true, Run = delegate { return CleanForFix(targets); } });

        if (f.DiskLevel >= 1)
        {
            // Offered from disk level 1, but checked by default only at level 2.
            fixes.Add(new FixAction { Title = "Libérer de la place", Detail = "Vide les journaux et les rapports de plantage. Tu perds l'historique des plantages utilisé par le diagnostic.",
                Default = f.DiskLevel >= 2, Run = new LogCleanupFix { logs = LogsDir(), crashes = CrashDir() }.Run });
        }

        string crashCause = f.LastCrash != null ? f.LastCrash.Cause : null;
        // Only crashes whose cause starts with the driver prefix get a page. The cause text is
        // searched for two vendor names in turn, and any other driver cause falls back to the
        // third page.
        if (crashCause != null && crashCause.StartsWith("Pilote graphique"))
        {
            string url = crashCause.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0 ? "https://www.nvidia.com/en-us/geforce/drivers/"
                : crashCause.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ? "https://www.amd.com/en/support/download/drivers.html"
                : "https://www.intel.com/content/www/us/en/download-center/home.html";
            fixes.Add(new FixAction { Title = "Ouvrir la page du pilote graphique", Detail = "Le dernier plantage vient du pilote. Installe la dernière version depuis la page officielle.",
                Default = true, Run = delegate { OpenUrl(url); return "page ouverte."; } });
        }

        return fixes;
    }

    /// <summary>
    /// Ignores clicks during a run, refuses while the diagnosis is pending, and reports when there
    /// is nothing to propose. Otherwise it runs only what the dialog returns in Selected after an
    /// OK.
    /// </summary>
    void FixClicked()
    {
        if (busy) return;
        if (diagBusy || facts == null) { Msg.Show(this, "L'analyse est encore en cours. Réessaie dans une seconde.", "Correction automatique", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        List<FixAction> fixes = BuildFixes();
        if (fixes.Count == 0) { Msg.Show(this, "Rien à corriger automatiquement.\n\nSoit tout est bon, soit le problème demande une action de ta part : regarde la ligne « Que faire » du dernier plantage.", "Correction automatique", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using (FixDialog dlg = new FixDialog(fixes)) { if (dlg.ShowDialog(this) == DialogResult.OK) RunFixes(dlg.Selected); }
    }

    void RunFixes(List<FixAction> selected, bool quiet = false)
    {
        // `busy` is set before the thread starts, so clicks that arrive during the run return at
        // once in FixClicked.
        busy = true; UpdateButton(); SetStatus("Correction en cours...", Theme.Accent);
        new Thread(new FixRunner { Form = this, selected = selected, quiet = quiet }.Run) { IsBackground = true }.Start();
    }

    static bool DeleteToRecycle(string path)
    {
        // Sends the file to the recycle bin, with dialogs shown only on errors. Success means the
        // file no longer exists afterwards, and any exception gives false.
        try { FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); return !File.Exists(path); } catch { return false; }
    }

    FileInfo NewestCrashFile()
    {
        try
        {
            string d = CrashDir(); if (d == null) return null;
            // Picks the most recently written .dmp file in the crash folder, without searching
            // subfolders. It returns null when there is no such file or when the folder cannot be
            // read.
            return new DirectoryInfo(d).GetFiles("*.dmp").OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
        }
        catch { return null; }
    }

    void CheckCrash()
    {
        // `crashBusy` stays set after this method returns, so later calls return at once until it
        // is cleared.
        if (crashBusy) return;
        FileInfo f = NewestCrashFile();
        // Only a dump written after the last one seen goes further.
        if (f == null || f.LastWriteTime <= Program.CrashSeen) return;
        crashBusy = true;
        // The seen time is advanced before the thread starts, so the next poll does not pick up
        // the same dump again.
        Program.CrashSeen = f.LastWriteTime;
        string path = f.FullName;
        string logs = LogsDir();
        // When the ini has no IVPath key, the watcher gets a null game path.
        string gp = ReadIni().ContainsKey("IVPath") ? ReadIni()["IVPath"] : null;
        new Thread(new CrashWatch { path = path, logs = logs, gamePath = gp, Form = this }.Run) { IsBackground = true }.Start();
    }

    void ToggleCrashAlerts()
    {
        // Turning alerts on needs a Yes. The baseline then becomes the newest existing dump, so
        // dumps that are already there never raise an alert. Turning alerts off needs no
        // confirmation.
        if (!Program.CrashAlerts)
        {
            DialogResult go = Msg.Show(this, "Quand RedM plante, tu reçois une notification avec la cause probable et la proposition de corriger.\n\nLe programme reste actif dans la zone de notification, près de l'horloge.\n\nActiver ?",
                "Alerte après un plantage", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (go != DialogResult.Yes) return;
            FileInfo last = NewestCrashFile();
            Program.CrashSeen = last != null ? last.LastWriteTime : DateTime.Now;   // on n'alerte que des suivants
            Program.CrashAlerts = true;
        }
        else Program.CrashAlerts = false;
        UpdateTray();
        Invalidate();
    }

    void MaybeAskReShade()
    {
        DiagFacts f = facts;
        // Asks only on page 4, while idle and visible, when the CrashAnalyzer.ReShade flag is set
        // and mod files exist, and at most once until reshadeAsked is reset.
        if (f == null || !CrashAnalyzer.ReShade || f.ModFiles.Count == 0 || reshadeAsked || page != 4 || busy || !Visible) return;
        // The stored answer is keyed by the first mod file path only.
        if (Program.ReShadeAnswered(f.ModFiles[0])) return;
        reshadeAsked = true;

        string name = string.Join(", ", f.ModFiles.Select(x => Path.GetFileName(x)).ToArray());
        DialogResult r = Msg.Show(this, "ReShade, un mod graphique, est installé dans ton dossier de jeu (" + name + ").\n\n" +
            "Il s'accroche à l'affichage et peut provoquer des plantages, surtout avec la superposition Steam ou la capture d'OBS.\n\n" +
            "Veux-tu le supprimer ?\n\nLe fichier ira dans la Corbeille, tu pourras le restaurer.",
            "ReShade détecté", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (r == DialogResult.Yes)
        {
            if (RedMRunningNow())
            {
                reshadeAsked = false;   // autorisera une nouvelle question au retour sur l'onglet
                Msg.Show(this, "RedM est ouvert, le fichier est utilisé.\n\nFerme le jeu puis rouvre cette page.", "ReShade", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int suppr = 0;
            foreach (string fic in f.ModFiles) if (DeleteToRecycle(fic)) suppr++;
            // The answer is recorded even when no file could be removed, so the question is not
            // asked again for that file.
            Program.MarkReShadeAnswered(f.ModFiles[0]);
            Msg.Show(this, suppr > 0 ? "ReShade a été envoyé à la Corbeille.\n\nRelance RedM pour voir si les plantages s'arrêtent." : "Impossible de supprimer le fichier, il est protégé.",
                "ReShade", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RunDiagnostic();   // les données d'avant brouillent l'analyse
        }
        else
        {
            // Answering No also records the answer, then shows the crash explanation instead.
            Program.MarkReShadeAnswered(f.ModFiles[0]);
            Msg.Show(this, ExplainCrashes(), "Pourquoi RedM plante", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    string ExplainCrashes()
    {
        DiagFacts f = facts;
        // With no facts or no reports, the list is empty and only the general lines are written.
        List<CrashReport> rs = f != null && f.Reports != null ? f.Reports : new List<CrashReport>();
        int count = rs.Count;

        StringBuilder txt = new StringBuilder();
        txt.AppendLine("Pourquoi RedM plante chez toi");
        txt.AppendLine();

        if (count > 0)
        {
            // Ignores reports with no cause or an unidentified cause, and keeps the most frequent
            // group. LINQ ordering is stable, so a tie goes to the cause met first. For example,
            // causes A, A, B give "2 ont pour cause probable : A".
            var parCause = rs.Where(x => x.Cause != null && x.Cause != "Cause non identifiée").GroupBy(x => x.Cause).OrderByDescending(g => g.Count()).FirstOrDefault();
            txt.AppendLine("• Sur tes " + count + " derniers plantages, " + (parCause != null ? parCause.Count() + " ont pour cause probable : " + parCause.Key + "." : "aucune cause n'a pu être identifiée avec certitude."));

            // A report with no FaultModule is counted as passing through code injected outside the
            // game.
            int injecte = rs.Count(x => x.FaultModule == null);
            if (injecte > 0) txt.AppendLine("• " + injecte + " sur " + count + " passent par du code injecté hors du jeu : c'est la signature d'un programme qui s'accroche à l'affichage.");

            // First() cannot throw here because this block only runs when count is above 0.
            var parCode = rs.GroupBy(x => x.Code).OrderByDescending(g => g.Count()).First();
            txt.AppendLine("• Type d'erreur le plus courant : " + CrashAnalyzer.ExplainCode(parCode.Key, ulong.MaxValue) + ", " + parCode.Count() + " fois sur " + count + ". Un programme a touché une zone de mémoire qu'il n'avait pas le droit de toucher.");
        }

        if (CrashAnalyzer.ReShade)
            txt.AppendLine("• ReShade se branche sur l'affichage du jeu. La superposition Steam, la capture d'OBS et ReShade se branchent au même endroit : " +
                "quand plusieurs s'empilent, ils se marchent dessus et le jeu plante.");

        txt.AppendLine();
        txt.AppendLine("Pour limiter les plantages : désactive la superposition Steam, retire la capture de jeu d'OBS, ou supprime ReShade. Tu peux le faire plus tard avec Corriger automatiquement dans le Diagnostic.");
        return txt.ToString();
    }

    void CopyReport()
    {
        StringBuilder sb = new StringBuilder();
        // Version.ToString(3) keeps three parts of the version: major, minor and build.
        sb.AppendLine("RedM Clean " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + " : rapport de diagnostic");
        sb.AppendLine("Date : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
        sb.AppendLine("Windows : " + Environment.OSVersion.Version + (Environment.Is64BitOperatingSystem ? " (64 bits)" : " (32 bits)"));
        sb.AppendLine();
        foreach (DiagItem i in diag)
        {
            // Levels 0 and 1 have their own tags, and any other level is printed as a problem.
            sb.AppendLine((i.Level == 0 ? "[OK] " : i.Level == 1 ? "[ATTENTION] " : "[PROBLEME] ") + i.Title + " : " + i.Value);
            if (i.Cause != null) sb.AppendLine("      Cause probable : " + i.Cause);
            if (i.Technical != null) sb.AppendLine("      Détail technique : " + i.Technical);
        }
        // A clipboard failure only changes the status line, and no message box is shown.
        try { Clipboard.SetText(sb.ToString()); SetStatus("Rapport copié. Colle ce rapport dans le Discord du support.", Theme.Green); Msg.Show(this, "Le rapport est copié.\n\nColle ce rapport dans le Discord du support avec Ctrl+V.", "Diagnostic", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch { SetStatus("Impossible de copier le rapport.", Theme.Bad); }
    }

    void PaintDiag(Graphics g)
    {
        if (diag.Count == 0)
        {
            Str(g, diagBusy ? "Analyse en cours..." : "Aucune donnée.", FB(10.5f), Theme.Muted, new RectangleF(X0, 260, CW, 30), StringAlignment.Center, StringAlignment.Near, false);
            return;
        }

        // Scrolling is clamped to DiagMax, so content that has shrunk cannot leave the view
        // scrolled past its end.
        float total = DiagTotal();
        float max = DiagMax();
        if (diagScroll > max) diagScroll = max;
        float y = 96 - diagScroll;
        GraphicsState state = g.Save();
        // The clip keeps cards scrolled above y 92 or below the panel from drawing over the
        // header. For example, with a scroll of 50, the first card starts at y 46 and its top is
        // cut.
        g.SetClip(new RectangleF(240, 92, 660, 516));
        foreach (DiagItem it in diag)
        {
            // Big cards are 122 tall and small ones 46, with 6 between them. The next card's y is
            // advanced by the same amounts at the end of the loop.
            float h = it.Big ? 122 : 46;
            RectangleF r = new RectangleF(X0, y, CW, h);
            Color col = LvlColor(it.Level);
            Box(g, r, Theme.CR + 2, Theme.Card, Theme.Border);
            // On a small card, (46 − 14) / 2 = 16 centres the 14 px dot vertically. The 24 px halo
            // sits 5 px up and left so it is centred on the dot.
            float dot = it.Big ? 20 : (h - 14) / 2;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(50, col))) g.FillEllipse(b, 267, y + dot - 5, 24, 24);
            using (SolidBrush b = new SolidBrush(col)) g.FillEllipse(b, 272, y + dot, 14, 14);
            if (!it.Big)
            {
                Str(g, it.Title, FH(10.5f), Theme.Text, new RectangleF(304, y + 5, 360, 20), StringAlignment.Near, StringAlignment.Near, true);
                Str(g, it.Advice, FB(8.5f), Theme.Muted, new RectangleF(304, y + 25, 284, 18), StringAlignment.Near, StringAlignment.Near, true);
                Str(g, it.Value, FH(11f), col, new RectangleF(592, y + 4, 278, h - 8), StringAlignment.Far, StringAlignment.Center, true);
            }
            else
            {
                Str(g, it.Title, FH(10.5f), Theme.Text, new RectangleF(304, y + 8, 250, 20), StringAlignment.Near, StringAlignment.Near, false);
                Str(g, it.Value, FH(11f), col, new RectangleF(532, y + 6, 338, 22), StringAlignment.Far, StringAlignment.Center, true);
                Str(g, "Cause probable : " + (it.Cause ?? "inconnue"), FH(10f), col, new RectangleF(304, y + 32, 564, 20), StringAlignment.Near, StringAlignment.Near, true);
                Str(g, "Détail : " + (it.Technical ?? ""), FB(8.5f), Theme.Muted, new RectangleF(304, y + 56, 564, 30), StringAlignment.Near, StringAlignment.Near, false);
                Str(g, "Que faire : " + (it.Fix ?? ""), FB(8.5f), Theme.Text, new RectangleF(304, y + 88, 564, 30), StringAlignment.Near, StringAlignment.Near, false);
            }
            y += h + 6;
        }
        g.Restore(state);

        // Barre de défilement
        if (max > 0)
        {
            // The thumb length is proportional to visible height over total height, with a minimum
            // of 30. For example, a total of 1020 gives 510 × 510 / 1020 = 255.
            float thumb = Math.Max(30f, 510f * 510f / total);
            // Maps a scroll from 0 to max onto a thumb top from 96 to 96 + 510 − thumb. With max
            // 510, a scroll of 255 and a thumb of 255, ty is 96 + 255 × 255 / 510 = 223.5.
            float ty = 96 + (510 - thumb) * diagScroll / max;
            using (GraphicsPath p = Theme.Round(new RectangleF(902, 96, 6, 510), 3))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(50, Theme.Muted)))
                g.FillPath(b, p);
            using (GraphicsPath p = Theme.Round(new RectangleF(902, ty, 6, thumb), 3))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(diagDrag ? 235 : 175, Theme.Accent)))
                g.FillPath(b, p);
        }

        // Pastille de synthèse
        int bad = diag.Count(x => x.Level == 2);
        int warn = diag.Count(x => x.Level == 1);
        // The pill takes the worst level present: any level 2 item makes it 2, otherwise any level
        // 1 item makes it 1. The text then uses the count for that level, in singular or plural.
        int lvl = bad > 0 ? 2 : warn > 0 ? 1 : 0;
        Color c = LvlColor(lvl);
        string txt = lvl == 0 ? "Tout est bon"
            : bad > 0 ? bad + (bad > 1 ? " problèmes" : " problème")
            : warn + (warn > 1 ? " points à surveiller" : " point à surveiller");
        RectangleF pill = new RectangleF(532, 20, 270, 32);
        // The pill is filled with the card colour mixed 18% toward the level colour and outlined
        // in the level colour at partial alpha.
        using (GraphicsPath p = Theme.Round(pill, 16))
        using (SolidBrush b = new SolidBrush(Theme.Mix(Theme.Card, c, 0.18)))
        using (Pen pen = new Pen(Color.FromArgb(150, c)))
        {
            g.FillPath(b, p);
            g.DrawPath(pen, p);
        }
        Str(g, txt, FH(10f), c, pill, StringAlignment.Center, StringAlignment.Center, false);
    }

    void DrawDecorStatic(Graphics g)
    {
        // Themes other than the four named ones draw no static decoration.
        string t = Theme.Name;
        if (t == "Halloween") DecorHalloweenStatic(g);
        else if (t == "Noel") DecorNoelStatic(g);
        else if (t == "NouvelAn") DecorNouvelAnStatic(g);
        else if (t == "Valentin") DecorValentinStatic(g);
    }

    void DrawDecorAnimated(Graphics g)
    {
        // Same dispatch as the static decor, for the animated layer.
        string t = Theme.Name;
        if (t == "Halloween") DecorHalloweenAnim(g);
        else if (t == "Noel") DecorNoelAnim(g);
        else if (t == "NouvelAn") DecorNouvelAnAnim(g);
        else if (t == "Valentin") DecorValentinAnim(g);
    }

    // Point en coordonnées polaires, angle en degrés.
    static PointF Pol(float cx, float cy, float r, float deg)
    {
        // Converts degrees to radians. Screen y grows downward, so 90° points below the centre:
        // Pol(0, 0, 10, 90) gives about (0, 10).
        double a = deg * Math.PI / 180;
        return new PointF(cx + (float)(r * Math.Cos(a)), cy + (float)(r * Math.Sin(a)));
    }

    void Cobweb(Graphics g, float cx, float cy, float R)
    {
        // These angles run from just past straight down to straight left, so the web fans into the
        // lower-left of its centre.
        float[] angles = { 92, 107, 122, 137, 152, 167, 180 };
        using (Pen pen = new Pen(Color.FromArgb(95, 215, 200, 235), 1f))
        {
            foreach (float a in angles)
            {
                PointF end = Pol(cx, cy, R, a);
                g.DrawLine(pen, cx, cy, end.X, end.Y);
            }
            // Rings start at radius 28 and are spaced 26 apart up to R, so R = 100 draws rings at
            // 28, 54 and 80.
            for (float rad = 28; rad <= R; rad += 26)
                for (int i = 0; i < angles.Length - 1; i++)
                {
                    PointF p1 = Pol(cx, cy, rad, angles[i]);
                    PointF p2 = Pol(cx, cy, rad, angles[i + 1]);
                    // The curve passes through a midpoint pulled in to 86% of the radius, so each
                    // thread sags toward the centre.
                    PointF mid = Pol(cx, cy, rad * 0.86f, (angles[i] + angles[i + 1]) / 2);
                    g.DrawCurve(pen, new[] { p1, mid, p2 }, 0.6f);
                }
        }
    }

    void Bat(Graphics g, float cx, float cy, float s, Color c, float flap = 1f)
    {
        // A half-wing outline in unscaled units, to be mapped by WingMirror into right and left
        // wings scaled by s.
        PointF[] wing = {
            new PointF(0, 1), new PointF(5, -5), new PointF(11, -7), new PointF(15, -3), new PointF(12, -2),
            new PointF(9, -4), new PointF(6, -1), new PointF(3, -3), new PointF(0, 3)
        };
        using (SolidBrush b = new SolidBrush(c))
        {
            var m = new WingMirror { cx = cx, cy = cy, s = s, flap = flap };
            g.FillPolygon(b, wing.Select(m.Right).ToArray());
            g.FillPolygon(b, wing.Select(m.Left).ToArray());
            // The body is an ellipse 5s wide and 8s tall, centred 0.5s below cy. The two triangles
            // after it are the ears, peaking at cy − 6s.
            g.FillEllipse(b, cx - 2.5f * s, cy - 3.5f * s, 5 * s, 8 * s);
            g.FillPolygon(b, new[] { new PointF(cx - 2 * s, cy - 3 * s), new PointF(cx - 1.2f * s, cy - 6 * s), new PointF(cx, cy - 3.5f * s) });
            g.FillPolygon(b, new[] { new PointF(cx + 2 * s, cy - 3 * s), new PointF(cx + 1.2f * s, cy - 6 * s), new PointF(cx, cy - 3.5f * s) });
        }
    }
}
