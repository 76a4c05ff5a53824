/*
 * Tests of the diagnostic page and of the crash analysis. The Troubled setup prepares an install
 * on the beta channel, a log naming the graphics card and two crash dumps faulting in the NVIDIA
 * driver, and Diagnose opens page 4 and waits for the results. Other tests check the analyzer on
 * hand-written dumps, which fixes are offered for given facts, the fix dialog, the summary colour,
 * clipboard copying, the ReShade question and crash alerts. Fixes are built through the form's
 * BuildFixes and run directly or through the dialog.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class DiagnosticTests
{
    /// <summary>
    /// The game folder lives under the test home, outside the RedM data folder.
    /// </summary>
    static string Game(App a) { return Path.Combine(App.Home, "game"); }

    /// <summary>An install on the beta channel, a game folder, a log naming the card and two crashes in the NVIDIA driver.</summary>
    static void Troubled(App a)
    {
        Directory.CreateDirectory(Game(a));
        // The ini points IVPath at the game folder and selects the beta update channel.
        File.WriteAllText(Path.Combine(a.AppDir, "CitizenFX.ini"), "[Game]\nIVPath=" + Game(a) + "\nUpdateChannel=beta\n");
        File.WriteAllText(Path.Combine(a.AppDir, "logs", "CitizenFX.log"), "x\nGPU: NVIDIA GeForce RTX 3070 (driver 566.36)\n");
        for (int i = 0; i < 2; i++)
        {
            string f = Path.Combine(a.AppDir, "crashes", "c" + i + ".dmp");
            // The fault address is 0x1000 past the base of the driver module, which spans
            // 0x7FF900000000 to 0x7FF900100000.
            Dumps.Write(f, 0xC0000005, 0x7FF900001000, Dumps.Nvidia, 0x7FF900000000ul, 0x100000u);
            // The dumps are dated two and three hours back, so c0 is the newest crash.
            File.SetLastWriteTime(f, DateTime.Now.AddHours(-2 - i));
        }
    }

    static List<DiagItem> Diagnose(App app)
    {
        app.Page(4);
        // Waits until the diagnostic has finished and produced at least one item.
        App.WaitFor(() => !app.Get<bool>("diagBusy") && app.Get<List<DiagItem>>("diag").Count > 0);
        // Copies the list on the UI thread so the caller gets a snapshot.
        return App.Ui(() => app.Get<List<DiagItem>>("diag").ToList());
    }

    [Fact]
    public void AnalyzeNamesTheFaultingModuleAndItsCause()
    {
        string dir = Path.Combine(App.Home, "dumps");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "CitizenFX.log"), "GPU: NVIDIA GeForce RTX 3070 (driver 566.36)\n");
        string f = Path.Combine(dir, "a.dmp");
        CrashAnalyzer.ReShade = false;
        // Of the two modules, ntdll covers 0x7FF800000000 to 0x7FF800010000; 0x7FF900001000 lies
        // in the driver's range, so the driver is named the faulting module.
        Dumps.Write(f, 0xC0000005, 0x7FF900001000, @"C:\Windows\System32\ntdll.dll", 0x7FF800000000ul, 0x10000u, Dumps.Nvidia, 0x7FF900000000ul, 0x100000u);
        CrashReport r = CrashAnalyzer.Analyze(f, dir);
        Assert.Equal(new object[] { "nvwgf2umx.dll", "Pilote graphique NVIDIA", true, 0xC0000005u }, new object[] { r.FaultModule, r.Cause, r.ThirdParty, r.Code });
        Assert.Contains("0xC0000005 (accès mémoire interdit) dans nvwgf2umx.dll+0x1000", r.Technical);
        // The card and driver version in the advice come from the CitizenFX.log written beside the
        // dump.
        Assert.Contains("NVIDIA GeForce RTX 3070, pilote 566.36", r.Fix);
        // An address in no module is code injected from outside.
        Dumps.Write(f, 0xC0000005, 0x1234, Dumps.Nvidia, 0x7FF900000000ul, 0x100000u);
        r = CrashAnalyzer.Analyze(f, dir);
        Assert.Null(r.FaultModule);
        Assert.True(r.ThirdParty);
        Assert.Contains("hors de tout module", r.Technical);
        // An unknown module, and a file that is no minidump.
        Dumps.Write(f, 0xC0000409, 0x500, @"D:\Tools\thing.dll", 0x400ul, 0x1000u);
        Assert.Equal("Cause non identifiée", CrashAnalyzer.Analyze(f, dir).Cause);
        // A file that is not a minidump gives the same unidentified cause instead of throwing.
        File.WriteAllText(f, "not a dump");
        Assert.Equal("Cause non identifiée", CrashAnalyzer.Analyze(f, dir).Cause);
        // With ulong.MaxValue as the address, the explanation holds only the code and its meaning,
        // with no module part.
        Assert.Equal("0xE06D7363 (exception C++ non gérée)", CrashAnalyzer.ExplainCode(0xE06D7363, ulong.MaxValue));
    }

    [Fact]
    public void ThePageShowsTheInstallTheCrashesTheCardAndTheCache()
    {
        // The game folder is removed after Troubled, so the game folder row reads Introuvable.
        using (App app = new App(a => { Troubled(a); Directory.Delete(Game(a)); }))
        {
            // Items are keyed by title, except the disk row, whose title varies with the disk and
            // is keyed as disk.
            Dictionary<string, DiagItem> d = Diagnose(app).ToDictionary(x => x.Title.Split(' ')[0] == "Disque" || x.Title.StartsWith("Espace") ? "disk" : x.Title);
            Assert.Equal(1, d["Version de RedM"].Level);
            Assert.Contains("beta", d["Version de RedM"].Advice);
            Assert.Equal("Pilote graphique NVIDIA", d["Dernier plantage"].Cause);
            Assert.True(d["Dernier plantage"].Big);
            // Both dumps have the same cause, so it accounts for 2 of 2 crashes.
            Assert.Equal("2 plantages sur 2", d["Cause la plus fréquente"].Value);
            Assert.Equal("NVIDIA GeForce RTX 3070", d["Carte graphique"].Value);
            Assert.Equal("Aucun détecté", d["Mods dans le dossier du jeu"].Value);
            Assert.Equal("1000 o", d["Taille du cache"].Value);
            Assert.True(d.ContainsKey("disk"));
            Assert.Equal("Introuvable", d["Dossier du jeu"].Value);
            // The wheel scrolls the list within its bounds.
            App.Post(() => typeof(MainForm).GetMethod("OnMouseWheel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(app.Form, new object[] { new MouseEventArgs(MouseButtons.None, 0, 500, 300, -1200) }));
            App.WaitFor(() => app.Get<float>("diagScroll") > 0);
            Assert.Equal((float)app.Call("DiagMax"), app.Get<float>("diagScroll"));
        }
    }

    [Fact]
    public void TheFixDialogOffersWhatTheFactsCallForAndRunsTheSelectedFixes()
    {
        using (App app = new App(Troubled))
        {
            Diagnose(app);
            app.Click("btnDiagFix");
            Form d = app.Dialog("Correction automatique");
            CheckBox[] boxes = App.Ui(() => d.Controls.OfType<CheckBox>().ToArray());
            // The crash is the driver's, not the cache's; the free space row depends on this disk.
            Assert.Equal(new[] { "Passer RedM sur le canal stable", "Ouvrir la page du pilote graphique" },
                App.Ui(() => boxes.Select(b => b.Text).Where(t => !t.StartsWith("Libérer")).ToArray()));
            // Switching channel is offered unchecked, and opening the driver page is checked by
            // default because the last crash is the driver's.
            Assert.Equal(new[] { false, true }, App.Ui(() => boxes.Where(b => !b.Text.StartsWith("Libérer")).Select(b => b.Checked).ToArray()));
            // Checks both offered fixes, and any free-space fix this disk adds, before running
            // them.
            App.Ui(() => { foreach (CheckBox b in boxes) b.Checked = b.Text.StartsWith("Passer") || b.Text.StartsWith("Ouvrir"); return 0; });
            app.Answer("Correction automatique", "Corriger");
            string summary = app.Message("Correction automatique");
            Assert.Contains("canal stable activé", summary);
            Assert.Contains("page ouverte", summary);
            app.Answer("Correction automatique", "OK");
            Assert.Contains("UpdateChannel=production", File.ReadAllText(Path.Combine(app.AppDir, "CitizenFX.ini")));
            // The fix saves the old ini as CitizenFX.ini.sauvegarde before writing the production
            // channel.
            Assert.Contains("UpdateChannel=beta", File.ReadAllText(Path.Combine(app.AppDir, "CitizenFX.ini.sauvegarde")));
            // The diagnostic ran again: the channel is now stable.
            App.WaitFor(() => App.Ui(() => app.Get<List<DiagItem>>("diag").First().Level) == 0);
        }
    }

    [Fact]
    public void TheFixesFollowTheFacts()
    {
        using (App app = new App())
        {
            // Puts the facts into the form and builds the fixes; each title gets + when the fix is
            // checked by default and - otherwise.
            Func<DiagFacts, string[]> offered = f =>
            {
                app.Set("facts", f);
                return ((List<FixAction>)app.Call("BuildFixes")).Select(x => x.Title + (x.Default ? "+" : "-")).ToArray();
            };
            DiagFacts facts = new DiagFacts { DataFound = true, Overlays = new List<string>(), ModFiles = new List<string>() };
            // Facts with the data folder found and nothing else to report give no fixes.
            Assert.Empty(offered(facts));
            facts.Overlays = new List<string> { "Steam", "Discord" };
            facts.LastCause = "Superposition Discord";
            facts.GamePath = @"C:\Steam\steamapps\common\RDR2";
            // Steam is offered unchecked; Discord is checked and marked as linked because the last
            // cause names it.
            Assert.Equal(new[] { "Fermer Steam-", "Fermer Discord (lié au dernier plantage)+" }, offered(facts));
            facts = new DiagFacts { DataFound = false, Overlays = new List<string>(), ModFiles = new List<string>(), DiskLevel = 2, CacheLevel = 1,
                LastCrash = new CrashReport { Cause = "Pilote graphique AMD", ThirdParty = true } };
            // Fixes come in order: find the folder, clear the cache, free space, then the driver
            // page for a third-party AMD crash.
            Assert.Equal(new[] { "Retrouver le dossier de RedM+", "Vider le cache+", "Libérer de la place+", "Ouvrir la page du pilote graphique+" }, offered(facts));
        }
    }

    [Fact]
    public void TheStableChannelFixKeepsABackupAndWaitsForRedMToClose()
    {
        using (App app = new App(Troubled))
        {
            Diagnose(app);
            app.StartRedM();
            FixAction fix = ((List<FixAction>)app.Call("BuildFixes")).First(f => f.Title.StartsWith("Passer"));
            // While RedM runs, the channel fix refuses and writes no backup; the same fix object
            // succeeds once RedM is gone.
            Assert.Equal("ferme RedM d'abord.", fix.Run());
            Assert.False(File.Exists(Path.Combine(app.AppDir, "CitizenFX.ini.sauvegarde")));
            App.KillRedM();
            Assert.StartsWith("canal stable activé", fix.Run());
        }
    }

    [Fact]
    public void TheSummaryPillTakesTheWorstLevel()
    {
        using (App app = new App())
        {
            app.Page(4);
            App.WaitFor(() => !app.Get<bool>("diagBusy"));
            // For each set of levels the pill colour must be the card colour mixed at 0.18 with
            // the colour of the highest level.
            foreach (int[] levels in new[] { new[] { 0, 0 }, new[] { 0, 1 }, new[] { 1, 2, 0 } })
            {
                // Replaces the diagnostic items directly on the UI thread, without running a
                // diagnostic.
                App.Ui(() => { List<DiagItem> d = app.Get<List<DiagItem>>("diag"); d.Clear(); d.AddRange(levels.Select(l => new DiagItem { Title = "t", Value = "v", Advice = "a", Level = l })); return 0; });
                System.Drawing.Color pill;
                using (System.Drawing.Bitmap b = new System.Drawing.Bitmap(920, 660))
                {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b)) app.Call("PaintDiag", g);
                    // Paints page 4 into a bitmap and samples the pill at (545, 36).
                    pill = b.GetPixel(545, 36);
                }
                System.Drawing.Color want = Theme.Mix(Theme.Card, levels.Max() == 0 ? Theme.Green : levels.Max() == 1 ? Theme.Warn : Theme.Bad, 0.18);
                Assert.Equal(want.ToArgb(), pill.ToArgb());
            }
        }
    }

    [Fact]
    public void CopyPutsTheReportOnTheClipboardAndTheCrashButtonExplains()
    {
        using (App app = new App(Troubled))
        {
            Diagnose(app);
            app.Click("btnDiagCopy");
            app.Answer("Diagnostic", "OK");
            // The copied report tags problem items with [PROBLEME].
            Assert.Contains("[PROBLEME] Dernier plantage", App.Ui(() => Clipboard.GetText()));
            app.Click("btnDiagCrash");
            // The crash button explains that both crashes have the NVIDIA driver as probable
            // cause.
            Assert.Contains("2 ont pour cause probable : Pilote graphique NVIDIA", app.Message("Pourquoi RedM plante"));
            app.Answer("Pourquoi RedM plante", "OK");
        }
    }

    [Fact]
    public void ReShadeInTheGameFolderIsAskedAboutOnceTheDiagnosticEnds()
    {
        using (App app = new App(a =>
        {
            Troubled(a);
            // Compiles an assembly whose product attribute is ReShade and saves it as dxgi.dll in
            // the game folder.
            CompilerResults built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Path.Combine(Game(a), "dxgi.dll") }, "[assembly: System.Reflection.AssemblyProduct(\"ReShade\")]");
            Assert.False(built.Errors.HasErrors);
        }))
        {
            app.Page(4);
            // The ReShade question appears when the diagnostic ends, and the crash explanation
            // follows it.
            Assert.Contains("ReShade, un mod graphique", app.Message("ReShade détecté"));
            app.Answer("ReShade détecté", "No");
            app.Answer("Pourquoi RedM plante", "OK");
            // The answer is stored for this dxgi.dll path, so the question is asked once.
            Assert.True(Program.ReShadeAnswered(Path.Combine(Game(app), "dxgi.dll")));
        }
    }

    [Fact]
    public void ACrashAlertNamesTheCauseAndItsClickOpensTheFixes()
    {
        using (App app = new App(Troubled))
        {
            app.Page(2);
            // Turns crash alerts on from page 2 after their confirmation.
            app.ClickAt(400, 516);
            app.Answer("Alerte après un plantage", "Yes");
            Assert.True(Program.CrashAlerts);
            // A dump that appears after start-up has to trigger the alert; the wait allows up to
            // 40000 ms.
            Dumps.Write(Path.Combine(app.AppDir, "crashes", "new.dmp"), 0xC0000005, 0x7FF900001000, Dumps.Nvidia, 0x7FF900000000ul, 0x100000u);
            App.WaitFor(() => app.Get<bool>("crashNotified"), 40000);
            NotifyIcon tray = app.Get<NotifyIcon>("tray");
            // Calls NotifyIcon's protected OnBalloonTipClicked through reflection to act like a
            // click on the alert; it opens the fix dialog on page 4.
            App.Post(() => typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(tray, new object[] { EventArgs.Empty }));
            app.Dialog("Correction automatique");
            Assert.Equal(4, app.Get<int>("page"));
            app.Answer("Correction automatique", "Annuler");
        }
    }
}
