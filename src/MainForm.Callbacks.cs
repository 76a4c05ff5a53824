/*
 * Callback objects used by MainForm. Three fix actions each return a French status line: one
 * switches the update channel, one deletes log and crash folders, and one opens a page. FixRunner
 * runs the selected fixes in order, then posts the collected results back to the form's UI thread
 * with BeginInvoke. CrashWatch analyses a crash after a delay and raises a tray balloon. The
 * remaining classes compute mirrored drawing points or edit the form's plan through click targets,
 * and the plan edits end in PlanChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

internal enum BtnKind { Primary, Secondary, Close, Minimize }

internal partial class MainForm : Form {

    private sealed class StableChannelFix {
        public string ini;
        /// <summary>
        /// Refuses while RedM is running. Otherwise it rewrites every line that starts with
        /// "UpdateChannel=" (case-insensitive) to the production value. If no such line exists, the
        /// file is rewritten unchanged.
        /// </summary>
        public string Run() {
            if (RedMRunningNow()) return "ferme RedM d'abord.";
            // The backup is taken before the rewrite, and passing true replaces any earlier backup
            // with the current file.
            File.Copy(ini, ini + ".sauvegarde", true);
            string[] lines = File.ReadAllLines(ini)
                .Select(l => l.StartsWith("UpdateChannel=", StringComparison.OrdinalIgnoreCase) ? "UpdateChannel=production" : l)
                .ToArray();
            File.WriteAllLines(ini, lines);
            return "canal stable activé (sauvegarde : CitizenFX.ini.sauvegarde).";
        }
    }

    private sealed class LogCleanupFix {
        public string logs;
        public string crashes;
        /// <summary>
        /// Sizes are summed before deletion, and deletion errors are swallowed. The reported total
        /// is therefore what was measured, not necessarily what was freed. Null or missing folders
        /// are skipped.
        /// </summary>
        public string Run() {
            long total = 0;
            foreach (string dir in new[] { logs, crashes }) if (dir != null && Directory.Exists(dir)) {
                total += DirSize(dir);
                try { DeleteContents(dir); } catch { }
            }
            return Theme.Fmt(total) + " libérés.";
        }
    }

    private sealed class OpenPageFix {
        public string url;
        public string Run() {
            try { Process.Start(url); return "page ouverte dans ton navigateur."; }
            catch { return "impossible d'ouvrir la page."; }
        }
    }

    private sealed class FixRunner {
        public MainForm Form;
        public List<FixAction> selected;
        public bool quiet;
        /// <summary>
        /// An exception from one fix becomes an "échec" line, so the remaining fixes still run. The
        /// form handle must exist before BeginInvoke can post Apply. An error from BeginInvoke is
        /// ignored, and in that case no results are shown.
        /// </summary>
        public void Run() {
            var results = new FixResults();
            results.Runner = this;
            results.lines = new List<string>();
            foreach (FixAction f in selected) {
                string line;
                try { line = f.Run(); } catch (Exception ex) { line = "échec, " + ex.Message; }
                results.lines.Add("• " + f.Title + " : " + line);
            }
            Form.WaitHandleCreated();
            try { Form.BeginInvoke(new Action(results.Apply)); } catch { }
        }

        internal sealed class FixResults {
            public FixRunner Runner;
            public List<string> lines;
            public void Apply() {
                // A refusal or failure colour set by a fix, taken before the reload below resets it.
                Color done = Runner.Form.statusColor == Theme.Warn || Runner.Form.statusColor == Theme.Bad ? Runner.Form.statusColor : Theme.Green;
                // busy is cleared before Reload and RunDiagnostic run.
                Runner.Form.busy = false;
                Runner.Form.Reload(false);
                Runner.Form.RunDiagnostic();
                // Quiet mode shows only the last result, minus its bullet prefix, in that colour;
                // with no fixes selected it shows a generic done message.
                if (Runner.quiet) Runner.Form.SetStatus(lines.Count > 0 ? lines[lines.Count - 1].TrimStart('•', ' ') : "Terminé.", done);
                else { Runner.Form.SetStatus("Corrections terminées.", Theme.Green); Msg.Show(Runner.Form, string.Join("\n", lines.ToArray()) + "\n\nLe diagnostic a été relancé.", "Correction automatique", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
        }
    }

    private sealed class CrashWatch {
        public string path;
        public string logs;
        public string gamePath;
        public MainForm Form;
        public void Run() {
            var result = new CrashResult();
            result.Watch = this;
            // Waits 8000 ms before any analysis starts.
            Thread.Sleep(8000);
            try {
                string modKind;
                FindInjectors(gamePath, out modKind);
                // The ReShade flag is static on CrashAnalyzer. It is set just before Analyze, so
                // that call sees the injector kind detected for this game path.
                CrashAnalyzer.ReShade = modKind == "ReShade";
                result.report = CrashAnalyzer.Analyze(path, logs);
            } catch { /* crash analysis must never take the app down */ }
            Form.WaitHandleCreated();
            // If posting fails, Notify never runs, so crashBusy is reset here instead.
            try { Form.BeginInvoke(new Action(result.Notify)); } catch { Form.crashBusy = false; }
        }

        internal sealed class CrashResult {
            public CrashWatch Watch;
            public CrashReport report;
            /// <summary>
            /// crashBusy is cleared in every case. A null report, from a failed or empty analysis,
            /// produces no balloon. The tray icon is made visible because a hidden NotifyIcon
            /// cannot show a balloon tip.
            /// </summary>
            public void Notify() {
                Watch.Form.crashBusy = false;
                if (report == null) return;
                Watch.Form.crashNotified = true;
                Watch.Form.tray.Visible = true;
                Watch.Form.tray.ShowBalloonTip(10000, L.T("RedM a planté"), L.T("Cause probable : " + report.Cause + ". Clique pour corriger."), ToolTipIcon.Warning);
            }
        }
    }

    private sealed class WingMirror {
        public float cx;
        public float cy;
        public float s;
        public float flap;
        /// <summary>
        /// Left mirrors X around cx, and both sides scale Y by flap. For cx=100, s=2, flap=0.5 and
        /// p=(10,4), Left gives (80, cy+4) and Right gives (120, cy+4).
        /// </summary>
        public PointF Left(PointF p) { return new PointF(cx - p.X * s, cy + p.Y * s * flap); }
        public PointF Right(PointF p) { return new PointF(cx + p.X * s, cy + p.Y * s * flap); }
    }

    private sealed class HitTargets {
        public List<KeyValuePair<Rectangle, Action>> Targets;
        public MainForm Form;
        /// <summary>
        /// Targets must be created by the owner before Add is called. Entries keep their insertion
        /// order.
        /// </summary>
        public void Add(Rectangle r, Action a) { Targets.Add(new KeyValuePair<Rectangle, Action>(r, a)); }
    }

    private sealed class DatePick {
        public HitTargets Hits;
        public DateTime date;
        public void Apply() {
            Hits.Form.plan.StartDate = date;
            // Picking a date outside the shown month moves the calendar to that month's first day;
            // for example, 2024-03-15 shown from February sets calMonth to 2024-03-01.
            if (date.Month != Hits.Form.calMonth.Month || date.Year != Hits.Form.calMonth.Year) Hits.Form.calMonth = new DateTime(date.Year, date.Month, 1);
            Hits.Form.PlanChanged();
        }
    }

    private sealed class TimePick {
        public HitTargets Hits;
        public string preset;
        public void Apply() {
            // Expects preset as "HH:mm", with hours in the first two characters and minutes at index 3.
            Hits.Form.plan.Hour = int.Parse(preset.Substring(0, 2)); Hits.Form.plan.Minute = int.Parse(preset.Substring(3, 2)); Hits.Form.PlanChanged();
        }
    }

    private sealed class RecurrencePick {
        public HitTargets Hits;
        public int rec;
        public void Apply() {
            // Switching to recurrence 1 from another value resets Every to 1. Choosing 1 again
            // keeps the current Every.
            if (rec == 1 && Hits.Form.plan.Rec != 1) Hits.Form.plan.Every = 1;
            Hits.Form.plan.Rec = rec; Hits.Form.PlanChanged();
        }
    }

    private sealed class DayToggle {
        public HitTargets Hits;
        public int bit;
        public void Apply() {
            // XOR flips one day bit. If the result would be 0, for example Days=4 with bit=4, the
            // toggle is ignored, so at least one day always stays selected.
            int w = Hits.Form.plan.Days ^ bit;
            if (w == 0) return;
            Hits.Form.plan.Days = w; Hits.Form.PlanChanged();
        }
    }

}
