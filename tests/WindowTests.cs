/*
 * Checks the sidebar pages and the close button of the main window. Each of the eight pages must
 * show exactly its own buttons from PageButtons and paint its scene into a 920×660 bitmap without
 * throwing. The close button must dispose the form when nothing else keeps the program running.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// One row per page index 0 to 7; pages 2 and 3 have no listed buttons, so every listed button
    /// must be hidden there.
    /// </summary>
    static readonly string[][] PageButtons =
    {
        new[] { "btnClear", "btnPlay", "btnRefresh", "btnOpen" },
        new[] { "btnReady", "btnLaunch", "btnLaunchClean" },
        new string[0],
        new string[0],
        new[] { "btnDiagFix", "btnDiagRefresh", "btnDiagCopy", "btnDiagCrash" },
        new[] { "btnClearHist" },
        new[] { "btnBrowse", "btnDetect", "btnOpenS", "btnShortcut", "btnCheck", "btnLangFr", "btnLangEn" },
        new[] { "btnSite", "btnDiscord" },
    };

    [Fact]
    public void TheSidebarShowsEachPageWithItsOwnButtons()
    {
        using (App app = new App())
        {
            string[] all = PageButtons.SelectMany(x => x).ToArray();
            for (int p = 0; p < 8; p++)
            {
                app.Page(p);
                foreach (string b in all)
                    Assert.True(App.Ui(() => app.Get<Control>(b).Visible) == PageButtons[p].Contains(b), b + " on page " + p);
                using (Bitmap bmp = new Bitmap(920, 660))
                using (Graphics g = Graphics.FromImage(bmp))
                    app.Call("PaintScene", g);
            }
            // A left press at (400, 20) in the top strip must not hide or close the window.
            app.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 400, 20, 0));
            Assert.True(App.Ui(() => app.Form.Visible));
        }
    }

    [Fact]
    public void TheCloseButtonQuitsWhenNothingKeepsTheProgramAlive()
    {
        using (App app = new App())
        {
            // The close button is found among the form's FlatButtons by its Kind rather than by
            // name.
            app.ClickButton(app.Form.Controls.OfType<FlatButton>().First(b => b.Kind == BtnKind.Close));
            App.WaitFor(() => App.Ui(() => app.Form.IsDisposed));
        }
    }
}
