/*
 * Exercises the server list of the main window: adding and deleting favourites, reading server
 * status, sampling player counts, and the join, launch and ready-to-play flows. Each test builds
 * an App, seeding favourites first through WithFavs when it needs them. It then drives the form by
 * page switches, clicks at client coordinates and answers to named dialogs, and reads private
 * fields such as "favs", "srv" and "srvDetail" through app.Get. Server answers come from
 * App.GameServer and App.Players. Status waits on a refresh to land in "srv" before a test reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ServerTests
{
    /// <summary>
    /// Invokes MainForm's private static QueryServer by reflection, so one address is checked
    /// without a refresh; any exception it throws reaches the test wrapped in a
    /// TargetInvocationException.
    /// </summary>
    static SrvStatus Query(string addr) { return (SrvStatus)typeof(MainForm).GetMethod("QueryServer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { addr }); }

    /// <summary>
    /// Hands App a setup action that saves the given favourites through Program.SaveFavs, so the
    /// window starts with them in its list.
    /// </summary>
    static App WithFavs(params Fav[] favs) { return new App(a => Program.SaveFavs(favs.ToList())); }

    static SrvStatus Status(App app, string addr)
    {
        // The refresh answers later, so the state is polled below instead of read at once.
        app.Call("RefreshServers");
        SrvStatus s = null;
        // The read runs through App.Ui to touch the dictionary on the UI thread; the assignment
        // inside the condition keeps the entry whose State was first non-null, which is what gets
        // returned.
        App.WaitFor(() => (s = App.Ui(() => app.Get<Dictionary<string, SrvStatus>>("srv")[addr])).State != null);
        return s;
    }

    [Fact]
    public void AddingAServerRefusesEmptyFieldsKeepsFourAtMostAndSurvivesARestart()
    {
        // An address whose answer reports 3 clients out of 32.
        string addr = App.GameServer(3, 32);
        using (App app = new App())
        {
            app.Page(1);
            // On page 1, this point opens the "Ajouter un serveur" dialog.
            app.ClickAt(790, 280);
            Form d = app.Dialog("Ajouter un serveur");
            TextBox[] boxes = App.Ui(() => d.Controls.OfType<TextBox>().ToArray());
            // Only the name is filled before Add is pressed, so the next assert proves an empty
            // address keeps the dialog open.
            App.Ui(() => { boxes[0].Text = "Mon serveur"; d.Controls.OfType<Button>().First(b => b.Text == "Ajouter").PerformClick(); return 0; });
            Assert.True(App.Ui(() => d.Visible));
            App.Ui(() => { boxes[1].Text = " redm://connect/" + addr + "/ "; return 0; });
            app.Answer("Ajouter un serveur", "Ajouter");
            App.WaitFor(() => app.Get<List<Fav>>("favs").Count == 1);
            Assert.Equal(addr, Program.LoadFavs().Single().Addr);
            // srv holds the new address, so the refresh's answer is kept.
            App.WaitFor(() => App.Ui(() => app.Get<Dictionary<string, SrvStatus>>("srv")[addr].State) == "online");
            // Brings the in-memory list to four entries without saving them, so the next add is
            // refused with a "Mes serveurs" message.
            for (int i = 0; i < 3; i++) App.Ui(() => { app.Get<List<Fav>>("favs").Add(new Fav { Name = "x", Addr = "h:" + i }); return 0; });
            app.ClickAt(790, 280);
            app.Answer("Mes serveurs", "OK");
            // The three extra entries were never saved, so after the restart the list holds only
            // the first one.
            app.Restart();
            Assert.Equal("Mon serveur", app.Get<List<Fav>>("favs").Single().Name);
        }
    }

    [Fact]
    public void TheCrossDeletesAfterConfirmationAndForgetsTheStatus()
    {
        using (App app = WithFavs(new Fav { Name = "A", Addr = "127.0.0.1:1" }))
        {
            app.Page(1);
            // The cross of the first row; it deletes only after the "Yes" answer.
            app.ClickAt(868, 332);
            app.Answer("Mes serveurs", "Yes");
            App.WaitFor(() => Program.LoadFavs().Count == 0);
            Assert.Empty(app.Get<Dictionary<string, SrvStatus>>("srv"));
        }
    }

    [Fact]
    public void StatusComesFromDynamicJsonOrTheCfxApiAndOnlineCountsAreSampledEveryFiveMinutes()
    {
        string addr = App.GameServer(7, 48);
        // Registers the join code abc123 to answer with 57 clients out of 128.
        App.Players("abc123", "clients=57&max=128");
        using (App app = WithFavs(new Fav { Name = "A", Addr = addr }, new Fav { Name = "B", Addr = "cfx.re/join/abc123" }))
        {
            SrvStatus s = Status(app, addr);
            Assert.Equal(new object[] { "online", 7, 48 }, new object[] { s.State, s.Clients, s.Max });
            s = Status(app, "cfx.re/join/abc123");
            Assert.Equal(new object[] { "online", 57, 128 }, new object[] { s.State, s.Clients, s.Max });
            // A new answer of 9 clients is registered under the port of the direct address; the
            // next refresh must report 9.
            App.Players(addr.Split(':')[1], "clients=9&max=48");
            Status(app, addr);
            App.WaitFor(() => App.Ui(() => app.Get<Dictionary<string, SrvStatus>>("srv")[addr].Clients) == 9);
            // The second answer came within 5 minutes of the first: one point only.
            Assert.Equal(new[] { 7 }, Program.LoadPlayers(addr, TimeSpan.FromHours(24)).Select(p => p.Value));
            // The detail view, then back.
            app.Page(1);
            // Clicking the first row opens its detail view (index 0); the click at (300, 280) goes
            // back to -1.
            app.ClickAt(400, 330);
            Assert.Equal(0, app.Get<int>("srvDetail"));
            app.ClickAt(300, 280);
            Assert.Equal(-1, app.Get<int>("srvDetail"));
        }
    }

    [Fact]
    public void AJoinCodeIsOfflineOnlyOn404AndAnAnswerWithoutClientsIsUnknown()
    {
        using (App app = new App())
        {
            // No answer is registered for this code; the test name ties offline to a 404.
            Assert.Equal("offline", Query("cfx.re/join/nosuch").State);
            // A status of 500 is not a 404, so the code stays unknown rather than offline.
            App.Players("broken", "status=500");
            Assert.Equal("unknown", Query("cfx.re/join/broken").State);
            // A free port has nothing listening, which counts as offline.
            Assert.Equal("offline", Query("127.0.0.1:" + App.FreePort()).State);
            // A dynamic.json without a clients field, reached at the site's host:port, gives
            // unknown.
            File.WriteAllText(Path.Combine(App.SiteDir, "dynamic.json"), "{\"hostname\":\"x\"}");
            Assert.Equal("unknown", Query(new Uri(App.Site).Authority).State);
        }
    }

    [Fact]
    public void TheChartShowsOnlyTheLastDayOfSamples()
    {
        using (App app = new App())
        {
            // One sample 30 hours old and one 2 hours old, stored as DateTime ticks.
            long old = DateTime.Now.AddHours(-30).Ticks, recent = DateTime.Now.AddHours(-2).Ticks;
            File.WriteAllText(Path.Combine(App.Home, ".config/RedMClean/settings.json"), "{\"players\":{\"h:1\":[[" + old + ",4],[" + recent + ",6]]}}");
            // Nulls Program's private static field store by reflection before the read below,
            // which the test relies on to see the file it just wrote.
            typeof(Program).GetField("store", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Assert.Equal(new[] { 6 }, Program.LoadPlayers("h:1", TimeSpan.FromHours(24)).Select(p => p.Value));
        }
    }

    [Fact]
    public void JoinStartsRedMOnTheServerAndAsksBeforeSwitchingServers()
    {
        using (App app = WithFavs(new Fav { Name = "A", Addr = "127.0.0.1:30120" }))
        {
            app.Page(1);
            // The join button of the first row; RedM's arguments land in the file at app.RedMArgs.
            app.ClickAt(790, 330);
            App.WaitFor(() => File.Exists(app.RedMArgs) && App.RedMRunning);
            Assert.Equal("redm://connect/127.0.0.1:30120", File.ReadAllText(app.RedMArgs).Trim());
            Assert.Equal("127.0.0.1:30120", Program.LastServer);
            app.ClickAt(790, 330);
            // A second join while RedM runs asks first; answering No must leave a single launch
            // line.
            app.Answer("Rejoindre", "No");
            Assert.Single(File.ReadAllLines(app.RedMArgs));
            // The plain launch refuses while RedM runs.
            app.Click("btnLaunch");
            App.WaitFor(() => app.Status == "RedM est déjà ouvert.");
        }
    }

    [Fact]
    public void JoinCleansFirstWhenAskedThenTheWindowClosesAfterTheLaunch()
    {
        using (App app = WithFavs(new Fav { Name = "A", Addr = "127.0.0.1:30120" }))
        {
            app.Page(1);
            // These two toggles turn on CleanBeforeJoin and CloseAfterLaunch, checked on the next
            // line.
            app.ClickAt(400, 579);
            app.ClickAt(400, 619);
            Assert.True(Program.CleanBeforeJoin && Program.CloseAfterLaunch);
            app.ClickAt(790, 330);
            app.Answer("Confirmation", "Yes");
            // With CloseAfterLaunch on, the form is disposed once the launch starts; the cache
            // folder is gone because CleanBeforeJoin was on.
            App.WaitFor(() => App.Ui(() => app.Form.IsDisposed));
            Assert.False(Directory.Exists(Path.Combine(app.Data, "cache")));
            App.WaitFor(() => File.Exists(app.RedMArgs));
        }
    }

    [Fact]
    public void LaunchAndCleanThenLaunchStartRedMWithoutAServer()
    {
        using (App app = new App())
        {
            app.Page(1);
            app.Click("btnLaunchClean");
            app.Answer("Confirmation", "Yes");
            App.WaitFor(() => File.Exists(app.RedMArgs));
            // The launch carries no server, so the argument file is blank once trimmed.
            Assert.Equal("", File.ReadAllText(app.RedMArgs).Trim());
            Assert.False(Directory.Exists(Path.Combine(app.Data, "cache")));
        }
    }

    [Fact]
    public void ReadyToPlayAsksForAServerFirstThenAnalysesAndLaunches()
    {
        using (App app = new App())
        {
            app.Page(1);
            app.Click("btnReady");
            // With no favourite yet, Ready only shows a message asking for a server.
            app.Answer("Prêt à jouer", "OK");
            App.Ui(() => { app.Get<List<Fav>>("favs").Add(new Fav { Name = "A", Addr = "127.0.0.1:30120" }); return 0; });
            // A fresh crash calls for a clean before the launch.
            App.Write(Path.Combine(app.AppDir, "crashes", "c.dmp"), 10);
            Assert.Null(app.Get<DiagFacts>("facts"));
            app.Click("btnReady");
            Form d = app.Dialog("Prêt à jouer");
            // Facts are filled only once Ready runs its analysis.
            Assert.NotNull(app.Get<DiagFacts>("facts"));
            Assert.Contains("Vider le cache", App.Ui(() => d.Controls.OfType<CheckBox>().Select(c => c.Text).ToArray()));
            app.Answer("Prêt à jouer", "C'est parti");
            App.WaitFor(() => File.Exists(app.RedMArgs));
            Assert.Equal("redm://connect/127.0.0.1:30120", File.ReadAllText(app.RedMArgs).Trim());
            Assert.False(Directory.Exists(Path.Combine(app.Data, "cache")));
        }
    }
}
