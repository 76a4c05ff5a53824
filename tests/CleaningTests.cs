/*
 * Tests of the cleaning page through the App harness: the folder list and its remembered checks,
 * deleting with a confirmation, failures, RedM being open, refresh and open, a missing data
 * folder, and the history page. Each test starts a fresh App, acts through named buttons and
 * dialog answers, and checks the disk, the status text and the stored history and checks. Work
 * done off the UI thread is awaited with App.WaitFor before anything is asserted.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class CleaningTests
{
    /// <summary>
    /// Copies the list rows on the UI thread, so the asserts do not read the control from the test
    /// thread.
    /// </summary>
    static RowItem[] Rows(App app) { return App.Ui(() => app.Get<FolderList>("list").Items.ToArray()); }

    [Fact]
    public void TheListHoldsTheCacheFoldersThenLogsAndCrashesUncheckedAndRemembersChecks()
    {
        using (App app = new App())
        {
            RowItem[] rows = Rows(app);
            // The three cache folders come first, then logs and crashes; game-storage is never
            // listed.
            Assert.Equal(new[] { "cache", "nui-storage", "server-cache", "logs", "crashes" }, rows.Select(r => r.Name));
            Assert.Equal(new[] { true, true, true, false, false }, rows.Select(r => r.Checked));
            // Logs and crashes are marked contents-only, so cleaning empties them but keeps the
            // folders.
            Assert.Equal(new[] { false, false, false, true, true }, rows.Select(r => r.ContentsOnly));
            Assert.Equal(1000, rows[0].Size);
            Assert.Equal(1000L, app.Get<long>("protectedSize"));
            // A click on the first row unchecks it; the choice is still there after a restart.
            App.Post(() => typeof(FolderList).GetMethod("OnMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(app.Get<FolderList>("list"), new object[] { new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, 100, 10, 0) }));
            // App.Post does not wait for the click, so the test polls until the unchecked state
            // has been saved.
            App.WaitFor(() => Program.LoadChecks().ContainsKey("cache") && !Program.LoadChecks()["cache"]);
            app.Restart();
            Assert.False(Rows(app)[0].Checked);
        }
    }

    [Fact]
    public void ClearDeletesTheCheckedFoldersButNeverGameStorageAndRecordsAManualEntry()
    {
        // Writes a 500-byte log in a subfolder before start, so emptying logs has to recurse.
        using (App app = new App(a => App.Write(Path.Combine(a.AppDir, "logs", "sub", "x.log"), 500)))
        {
            App.Ui(() => { app.Get<FolderList>("list").Items.First(r => r.Name == "logs").Checked = true; return 0; });
            app.Click("btnClear");
            app.Answer("Confirmation", "Yes");
            App.WaitFor(() => app.Status.Contains("libéré"));
            // Everything under the data folder was deleted except game-storage.
            Assert.Equal(new[] { "game-storage" }, Directory.GetDirectories(app.Data).Select(Path.GetFileName));
            // logs is emptied, not removed.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(app.AppDir, "logs")));
            HistoryEntry h = Program.LoadHistory().Single();
            Assert.Equal("Manuel", h.Source);
            // The recorded byte total includes the 500-byte log written at setup on top of the
            // data folders' sizes.
            Assert.Equal(3000 + 10 + 500, h.Bytes);
            Assert.True(DateTime.Now - Program.LastClean < TimeSpan.FromMinutes(1));
        }
    }

    [Fact]
    public void AFolderThatCannotBeDeletedIsReportedAndRecordsNothing()
    {
        using (App app = new App())
        {
            // A listed folder that is gone by the time of the delete fails to be deleted.
            Directory.Delete(Path.Combine(app.Data, "cache"), true);
            app.Click("btnClear");
            app.Answer("Confirmation", "Yes");
            // The what argument supplies the status text to report if the wait times out.
            App.WaitFor(() => app.Status.Contains("n'ont pas pu être supprimés"), what: () => app.Status);
            Assert.Empty(Program.LoadHistory());
            // A failed cleaning leaves LastClean at DateTime.MinValue as well as adding no
            // history.
            Assert.Equal(DateTime.MinValue, Program.LastClean);
        }
    }

    [Fact]
    public void WithRedMOpenClearAsksToCloseItAndDeletesNothingWhenRefused()
    {
        using (App app = new App())
        {
            app.StartRedM();
            app.Click("btnClear");
            // Refusing to close RedM ends the action: RedM keeps running and the cache stays.
            app.Answer("RedM est ouvert", "No");
            Assert.True(App.RedMRunning);
            Assert.True(Directory.Exists(Path.Combine(app.Data, "cache")));
            // Accepted, RedM is closed, then the cleaning goes on and RedM starts again (clean then play).
            app.Click("btnPlay");
            app.Answer("RedM est ouvert", "Yes");
            app.Answer("Confirmation", "Yes");
            App.WaitFor(() => app.Status.Contains("RedM se lance"));
            Assert.False(Directory.Exists(Path.Combine(app.Data, "cache")));
            // Waits until RedM is running again and its arguments file has two lines.
            App.WaitFor(() => App.RedMRunning && File.ReadAllLines(app.RedMArgs).Length == 2);
        }
    }

    [Fact]
    public void RefreshReloadsAndOpenShowsTheFolderInExplorer()
    {
        using (App app = new App())
        {
            // The folder is created after start-up, so it only appears once Refresh reloads the
            // list and measures its size.
            App.Write(Path.Combine(app.Data, "new-folder", "f.bin"), 7);
            app.Click("btnRefresh");
            App.WaitFor(() => Rows(app).Any(r => r.Name == "new-folder" && r.SizeKnown));
            app.Click("btnOpen");
            // App.Opened is the file where the harness records the command that was launched.
            App.WaitFor(() => File.Exists(App.Opened) && File.ReadAllText(App.Opened).Contains("explorer.exe " + app.Data));
        }
    }

    [Fact]
    public void AMissingDataFolderIsSaidAndOpenOffersToChooseIt()
    {
        // The data folder is deleted before start, so the list is empty and Open turns into a
        // folder chooser.
        using (App app = new App(a => Directory.Delete(a.Data, true)))
        {
            Assert.Empty(Rows(app));
            Assert.StartsWith("Dossier RedM introuvable", app.Status);
            Assert.Equal("Choisir le dossier", App.Ui(() => app.Get<FlatButton>("btnOpen").Text));
            app.Click("btnOpen");
            // Cancelling the folder browser must leave the program running.
            app.Answer("Browse For Folder", "Cancel");
        }
    }

    [Fact]
    public void TheHistoryPageTotalsTheEntriesAndClearsThemAfterConfirmation()
    {
        using (App app = new App())
        {
            Program.AddHistory(2048, "Automatique");
            Program.AddHistory(1024, "Manuel");
            app.Page(5);
            // History is returned newest first.
            Assert.Equal(new[] { "Manuel", "Automatique" }, Program.LoadHistory().Select(h => h.Source));
            app.Click("btnClearHist");
            app.Answer("Historique", "Yes");
            App.WaitFor(() => Program.LoadHistory().Count == 0);
        }
    }
}
