/*
 * Drives the running program through the App test harness to check the automatic features. The
 * features checked are cleaning after RedM closes, editing and enabling the cleaning plan,
 * catching up a slot missed while the program was closed, the Windows startup key, and hiding to
 * the tray. Each test builds an App, acts through clicks at form coordinates and dialog answers,
 * and reads program state by field name through Get. Dialog answers are given in the order the
 * program raises them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class AutoTests
{
    /// <summary>
    /// Clicks the automatic option on page 2 and confirms its question, so AutoMode must be 1
    /// afterwards; both auto tests call it before anything else.
    /// </summary>
    static void AutoOn(App app)
    {
        app.Page(2);
        app.ClickAt(400, 230);
        app.Answer("Vidage automatique", "Yes");
        Assert.Equal(1, Program.AutoMode);
    }

    [Fact]
    public void AutoCleanRunsAfterRedMClosesAndARestartCancelsIt()
    {
        using (App app = new App())
        {
            AutoOn(app);
            app.StartRedM();
            // RedM has to be seen running first, because only a close of a running RedM schedules
            // a cleaning.
            App.WaitFor(() => app.Get<bool>("wasRunning"));
            App.KillRedM();
            // The close schedules the cleaning for later by setting cleanAt, instead of deleting
            // at once.
            App.WaitFor(() => app.Get<DateTime?>("cleanAt") != null);
            app.StartRedM();
            // Starting RedM again before that time clears cleanAt, so the cache must survive.
            App.WaitFor(() => app.Get<DateTime?>("cleanAt") == null && app.Get<bool>("wasRunning"));
            Assert.True(Directory.Exists(Path.Combine(app.Data, "cache")));
            App.KillRedM();
            DateTime closed = DateTime.Now;
            App.WaitFor(() => Program.LoadHistory().Any());
            // The history entry appears between 5 and 13 seconds after the close, so the cleaning
            // waits some seconds after RedM exits.
            Assert.InRange((DateTime.Now - closed).TotalSeconds, 5, 13);
            Assert.Equal("Automatique", Program.LoadHistory().Single().Source);
            Assert.False(Directory.Exists(Path.Combine(app.Data, "cache")));
            App.WaitFor(() => app.Status.StartsWith("Automatique : "));
            // Désactivé stops it.
            app.ClickAt(400, 130);
            Assert.Equal(0, Program.AutoMode);
        }
    }

    [Fact]
    public void ThePlanIsEditedOnItsPageSavedAndSwitchedOnWithConfirmation()
    {
        using (App app = new App())
        {
            app.Page(3);
            app.ClickAt(610, 400);                         // preset 03:00
            app.ClickAt(680, 300);                         // hour up
            app.ClickAt(640, 482);                         // certain days
            Plan p = app.Get<Plan>("plan");
            // The 03:00 preset followed by one hour up gives hour 4, and the certain-days choice
            // is recurrence 2.
            Assert.Equal(new[] { 4, 0, 2 }, new[] { p.Hour, p.Minute, p.Rec });
            // Turns DayOfWeek, which counts from Sunday as 0, into a Monday-first index: Sunday 0
            // becomes 6 and Monday 1 becomes 0.
            int day = ((int)DateTime.Today.DayOfWeek + 6) % 7;
            // Switching to certain days starts with today alone selected.
            Assert.Equal(1 << day, p.Days);
            // Day buttons start at x 270 and are 52 px apart; clicking the only selected day
            // leaves it selected, so the mask never becomes empty.
            app.ClickAt(270 + day * 52 + 20, 520);          // the last day stays
            Assert.Equal(1 << day, app.Get<Plan>("plan").Days);
            // The next day's bit is added; the modulo wraps from Sunday (6) to Monday (0).
            app.ClickAt(270 + ((day + 1) % 7) * 52 + 20, 520);
            Assert.Equal((1 << day) | (1 << ((day + 1) % 7)), app.Get<Plan>("plan").Days);
            // Next month's arrow, then a day of the month after it moves the calendar there.
            app.ClickAt(248 + 310 - 27, 123);
            DateTime month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1);
            Assert.Equal(month, app.Get<DateTime>("calMonth"));
            // Column 6 of row 5 shows a day of the month after the one displayed, so clicking it
            // moves the calendar one more month.
            app.ClickAt(248 + 15 + 6 * 40 + 20, 96 + 84 + 5 * 38 + 19);
            Assert.Equal(month.AddMonths(1), app.Get<DateTime>("calMonth"));
            // A one-off in the past is refused, a recurrence is switched on after its question.
            app.ClickAt(300, 482);                          // once
            // App.Ui runs the lambda on the UI thread and needs a result, hence the 0; the start
            // date is moved to yesterday so the one-off lies in the past.
            App.Ui(() => { app.Get<Plan>("plan").StartDate = DateTime.Today.AddDays(-1); return 0; });
            app.ClickAt(850, 585);
            app.Answer("Planification", "OK");
            // Saving a past one-off only shows a refusal, so the plan stays disabled.
            Assert.False(app.Get<Plan>("plan").Enabled);
            app.ClickAt(450, 482);                          // every N days
            app.ClickAt(850, 585);
            app.Answer("Planification", "Yes");
            Assert.True(app.Get<Plan>("plan").Enabled);
            // Restart reloads the saved plan, which proves Enabled, the every-N-days recurrence
            // (1) and hour 4 were persisted.
            app.Restart();
            Plan saved = app.Get<Plan>("plan");
            Assert.Equal(new object[] { true, 1, 4 }, new object[] { saved.Enabled, saved.Rec, saved.Hour });
        }
    }

    [Fact]
    public void ASlotMissedWhileTheProgramWasClosedRunsAtTheNextStart()
    {
        using (App app = new App(a =>
        {
            // The slot was due two minutes ago and the last run was two days ago with a daily
            // recurrence, so today's slot was missed before start-up.
            DateTime due = DateTime.Now.AddMinutes(-2);
            Program.SavePlan(new Plan { Enabled = true, StartDate = DateTime.Today.AddDays(-3), Hour = due.Hour, Minute = due.Minute, Rec = 1, Done = DateTime.Now.AddDays(-2) });
        }))
        {
            App.WaitFor(() => Program.LoadHistory().Any());
            Assert.Equal("Planifié", Program.LoadHistory().Single().Source);
            DateTime? next = Program.LoadPlan().Next();
            // After the catch-up run, the next slot is tomorrow about two minutes short of 24
            // hours away, so it is more than 23 hours ahead.
            Assert.True(next > DateTime.Now.AddHours(23));
        }
    }

    [Fact]
    public void StartWithWindowsWritesTheRunKeyFromThePageAndTheTrayMenu()
    {
        // Mono keeps its registry in ~/.mono, which the tests' home keeps between runs.
        using (App app = new App(a => Program.RemoveStartup()))
        {
            // Reads the RedMClean value under the current user's Run key; it is null when the key
            // or the value is absent.
            Func<object> value = () => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return k == null ? null : k.GetValue("RedMClean"); };
            app.Page(2);
            // The same click on page 2 adds the value, and a second click removes it.
            app.ClickAt(400, 420);
            Assert.NotNull(value());
            app.ClickAt(400, 420);
            Assert.Null(value());
            // The startup entry is the first check-on-click item of the tray menu.
            ToolStripMenuItem item = App.Ui(() => app.Get<NotifyIcon>("tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.CheckOnClick));
            App.Ui(() => { item.PerformClick(); return 0; });
            Assert.NotNull(value());
            Assert.True(App.Ui(() => item.Checked));
        }
    }

    [Fact]
    public void ClosingHidesToTheTrayWhileSomethingNeedsTheProgramAndADoubleClickBringsItBack()
    {
        using (App app = new App())
        {
            AutoOn(app);
            NotifyIcon tray = app.Get<NotifyIcon>("tray");
            Assert.True(App.Ui(() => tray.Visible));
            // With auto mode on, closing the form must only hide it: it is neither disposed nor
            // visible.
            App.Ui(() => { app.Form.Close(); return 0; });
            Assert.False(App.Ui(() => app.Form.IsDisposed || app.Form.Visible));
            // Calls NotifyIcon's protected OnDoubleClick through reflection to act like a user
            // double-click on the tray icon.
            App.Ui(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { EventArgs.Empty }));
            Assert.True(App.Ui(() => app.Form.Visible));
        }
    }
}
