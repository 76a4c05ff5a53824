/*
 * Covers what the program takes from its web site and from the settings and links pages: update
 * offers from version.json, announcements from annonces.json, English translation, seasonal skins,
 * the folder and shortcut buttons and the link buttons. Site writes files into App.SiteDir; test
 * 208 shows they are served under App.Site. Most tests write their site files before building App,
 * so the window's first fetch finds them. Results are read from private fields through app.Get and
 * from dialog texts through app.Message and app.Answer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class SiteTests
{
    /// <summary>
    /// Writes one file into the directory served at App.Site.
    /// </summary>
    static void Site(string name, string text) { File.WriteAllText(Path.Combine(App.SiteDir, name), text); }

    [Fact]
    public void ANewerVersionShowsThePillAndAWrongHashInstallsNothing()
    {
        File.WriteAllBytes(Path.Combine(App.SiteDir, "new.exe"), new byte[] { 1, 2, 3 });
        // A SHA-256 in hex has 64 digits, so "00ff" cannot match the hash of the three-byte file.
        Site("version.json", "{\"version\":\"9.1.0\",\"url\":\"new.exe\",\"sha256\":\"00ff\"}");
        using (App app = new App())
        {
            // Version 9.1.0 counts as newer, so updateUrl gets set and btnCheck offers the
            // install.
            App.WaitFor(() => app.Get<string>("updateUrl") != null);
            Assert.Equal("Installer la version 9.1.0", App.Ui(() => app.Get<FlatButton>("btnCheck").Text));
            // The relative url is resolved against App.Site.
            Assert.Equal(App.Site + "new.exe", app.Get<string>("updateExeUrl"));
            string exe = Application.ExecutablePath;
            // Keeps the running executable's bytes to prove the failed install changed nothing.
            byte[] before = File.ReadAllBytes(exe);
            // The update pill is clicked 10 pixels below its top edge.
            app.ClickAt(100, app.Get<Rectangle>("UpdatePill").Y + 10);
            app.Answer("Mise à jour", "Yes");
            Assert.Contains("ne correspond pas à l'empreinte attendue", app.Message("Mise à jour"));
            app.Answer("Mise à jour", "OK");
            Assert.Equal(before, File.ReadAllBytes(exe));
            // No ".new" copy is left next to the executable after the hash check fails.
            Assert.False(File.Exists(exe + ".new"));
        }
    }

    [Fact]
    public void OnlyANewerVersionCountsAndAManualCheckSaysWhenThereIsNone()
    {
        // Version 1.0 is not newer, so a manual check reports the latest version and updateUrl
        // stays null.
        Site("version.json", "{\"version\":\"1.0\",\"url\":\"new.exe\",\"sha256\":\"00ff\"}");
        using (App app = new App())
        {
            app.Page(6);
            app.Click("btnCheck");
            App.WaitFor(() => app.Get<string>("updateStatus") == "Tu as déjà la dernière version.");
            Assert.Null(app.Get<string>("updateUrl"));
            // Without version.json the next check cannot reach the site and says so.
            File.Delete(Path.Combine(App.SiteDir, "version.json"));
            app.Click("btnCheck");
            App.WaitFor(() => app.Get<string>("updateStatus") == "Impossible de joindre le site pour vérifier.");
        }
    }

    [Fact]
    public void TheFirstActiveUnseenAnnouncementIsShownUntilItsCrossIsClicked()
    {
        // A 40×20 PNG served as pic.png for the announcement image.
        using (Bitmap b = new Bitmap(40, 20)) b.Save(Path.Combine(App.SiteDir, "pic.png"), System.Drawing.Imaging.ImageFormat.Png);
        string today = DateTime.Today.ToString("yyyy-MM-dd"), yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
        // Of four announcements, "old" ended yesterday, "soon" starts tomorrow and "far" is marked
        // seen by the setup action, so only "now" qualifies; it ends today, which still counts as
        // active.
        Site("annonces.json", "{\"annonces\":[" +
            "{\"id\":\"old\",\"texte\":\"fini\",\"fin\":\"" + yesterday + "\"}," +
            "{\"id\":\"soon\",\"texte\":\"bientôt\",\"debut\":\"" + tomorrow + "\"}," +
            "{\"id\":\"far\",\"texte\":\"ailleurs\",\"image\":\"http://example.invalid/x.png\"}," +
            "{\"id\":\"now\",\"texte\":\"Soirée ce soir\",\"fin\":\"" + today + "\",\"image\":\"pic.png\",\"serveur\":\"redm://connect/127.0.0.1:30120/\",\"niveau\":\"alerte\"}]}");
        using (App app = new App(a => Program.MarkAnnouncementSeen("far")))
        {
            App.WaitFor(() => app.Get<Announcement>("banner") != null);
            Announcement a = app.Get<Announcement>("banner");
            Assert.Equal(new object[] { "now", "127.0.0.1:30120", true }, new object[] { a.Id, a.Server, a.Pic != null });
            // The banner adds 92 pixels to the 660-pixel client height; closing it gives them
            // back.
            Assert.Equal(660 + 92, App.Ui(() => app.Form.ClientSize.Height));
            Rectangle cross = app.Get<Rectangle>("BannerClose");
            app.ClickAt(cross.X + 10, cross.Y + 10);
            Assert.Null(app.Get<Announcement>("banner"));
            Assert.Equal(660, App.Ui(() => app.Form.ClientSize.Height));
            app.Restart();
            // Gives the announcement fetch time to finish after the restart; the dismissed "now"
            // must stay hidden.
            System.Threading.Thread.Sleep(1500);
            Assert.Null(app.Get<Announcement>("banner"));
        }
    }

    [Fact]
    public void AnImageFromAnotherHostIsNotLoaded()
    {
        // The image points at localhost on the site's own port, so only the host differs; the
        // banner still shows, without a picture.
        Site("annonces.json", "{\"annonces\":[{\"texte\":\"x\",\"image\":\"http://localhost:" + new Uri(App.Site).Port + "/pic.png\",\"bouton\":\"Voir\",\"lien\":\"http://x\"}]}");
        using (App app = new App())
        {
            App.WaitFor(() => app.Get<Announcement>("banner") != null);
            Assert.Null(app.Get<Announcement>("banner").Pic);
            Assert.Equal(660 + 92, App.Ui(() => app.Form.ClientSize.Height));
        }
    }

    [Fact]
    public void EnglishTranslatesThePagesTheButtonsAndTheTrayAndIsKept()
    {
        using (App app = new App())
        {
            app.Page(6);
            app.Click("btnLangEn");
            App.WaitFor(() => !L.Fr);
            Assert.Equal("Cache cleaning", L.T("Nettoyage du cache"));
            // The expected text is written with a comma and turned into a point, so the translated
            // size must read 2.9 KB.
            Assert.Equal("Clear the cache  (2,9 KB)".Replace(",", "."), L.T("Vider le cache  (" + 2936L.Fmt() + ")"));
            Assert.Equal("Online, 5 players", L.T("En ligne, 5 joueurs"));
            // Singular and plural counts both translate.
            Assert.Equal(new[] { "1 cleaning", "2 cleanings" }, new[] { "1 vidage", "2 vidages" }.Select(L.T));
            Assert.Equal("Install version 9.1.0?\n\nThe program will close and reopen by itself.", L.T("Installer la version 9.1.0 ?\n\nLe programme va se fermer puis se rouvrir tout seul."));
            Assert.Equal("• Switch RedM to the stable channel: close RedM first.", L.T("• Passer RedM sur le canal stable : ferme RedM d'abord."));
            Assert.Equal("Open", App.Ui(() => app.Get<NotifyIcon>("tray").ContextMenuStrip.Items[0].Text));
            // The language choice must survive a restart.
            app.Restart();
            Assert.False(L.Fr);
            app.Page(6);
            app.Click("btnLangFr");
            // Switching back sets both L.Fr and Program.French.
            App.WaitFor(() => L.Fr && Program.French);
        }
    }

    [Fact]
    public void SeasonsFollowTheCalendarUnlessTurnedOffAndEachDrawsItsDecor()
    {
        // SeasonIndex over 2026 dates: 10-25 and 11-01 give 1, 12-13 gives 2, 12-31 and 01-03 give
        // 3, 02-14 gives 4, while 03-01 and 11-10 give 0; SeasonalDecor is set before each call.
        Assert.Equal(new[] { 1, 1, 2, 3, 3, 4, 0, 0 }, new[] { "10-25", "11-01", "12-13", "12-31", "01-03", "02-14", "03-01", "11-10" }
            .Select(d => { Program.SeasonalDecor = true; return Program.SeasonIndex(DateTime.Parse("2026-" + d)); }));
        using (App app = new App())
        {
            for (int i = 0; i < Skin.All.Length; i++)
            {
                // Each skin is applied, ticked once and painted; only skin 0 must leave animTimer
                // stopped.
                app.Call("ApplyTheme", i);
                App.Ui(() => { app.Call("AnimTick"); return 0; });
                using (Bitmap b = new Bitmap(920, 660))
                using (Graphics g = Graphics.FromImage(b)) { app.Call("PaintScene", g); app.Call("DrawDecorAnimated", g); }
                Assert.Equal(Skin.All[i].Name, Theme.Name);
                Assert.Equal(i != 0, App.Ui(() => app.Get<Timer>("animTimer") != null && app.Get<Timer>("animTimer").Enabled));
            }
            app.Page(6);
            // The seasonal toggle: the first click picks today's season, the second goes back to
            // skin 0.
            app.ClickAt(400, 530);
            Assert.True(Program.SeasonalDecor);
            Assert.Equal(Program.SeasonIndex(), app.Get<int>("themeIdx"));
            app.ClickAt(400, 530);
            Assert.Equal(0, app.Get<int>("themeIdx"));
        }
    }

    [Fact]
    public void TheSettingsPageFindsForgetsAndOpensTheFolderAndMakesTheShortcutOnce()
    {
        // The setup action saves a data path that does not exist, which btnDetect then replaces
        // with the real data folder.
        using (App app = new App(a => Program.SavePath("/nowhere")))
        {
            Assert.Equal("/nowhere", app.Get<string>("dataPath"));
            app.Page(6);
            app.Click("btnDetect");
            Assert.Equal(app.Data, app.Get<string>("dataPath"));
            app.Click("btnOpenS");
            // The folder opener writes its command line to App.Opened, which must name the data
            // folder.
            App.WaitFor(() => File.Exists(App.Opened) && File.ReadAllText(App.Opened).Contains("explorer.exe " + app.Data));
            app.Click("btnShortcut");
            App.WaitFor(() => App.Ui(() => !app.Get<FlatButton>("btnShortcut").Enabled));
            Assert.Equal("Raccourci déjà créé", App.Ui(() => app.Get<FlatButton>("btnShortcut").Text));
            // After one creation the shortcut button is disabled and relabelled, and the .url file
            // exists on the Desktop.
            Assert.True(File.Exists(Path.Combine(App.Home, "Desktop", "RedM Clean.url")));
            app.Click("btnBrowse");
            // Browse opens the folder picker; cancelling it closes the dialog.
            app.Answer("Browse For Folder", "Cancel");
        }
    }

    [Fact]
    public void TheLinkButtonsOpenTheAddressesOfTheSettings()
    {
        using (App app = new App())
        {
            // Addresses that are programs, so that what is opened shows (Mono's own URL opener can't reach xdg-open here).
            foreach (string name in new[] { "site", "discord" })
            {
                string script = Path.Combine(App.Home, name);
                // Each script appends its own name to App.Opened, recording which link ran.
                File.WriteAllText(script, "#!/bin/sh\necho " + name + " >> " + App.Opened + "\n");
                // The scripts must be executable to run when opened as addresses.
                System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            }
            Program.SiteUrl = Path.Combine(App.Home, "site");
            Program.DiscordUrl = Path.Combine(App.Home, "discord");
            app.Page(7);
            app.Click("btnSite");
            app.Click("btnDiscord");
            // The two openings may finish in either order, so the lines are sorted before
            // comparing.
            App.WaitFor(() => File.Exists(App.Opened) && File.ReadAllLines(App.Opened).OrderBy(x => x).SequenceEqual(new[] { "discord", "site" }));
        }
    }
}
