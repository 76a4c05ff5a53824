/*
 * Draws every page of the borderless form and handles its button events. PaintScene paints the
 * shared frame and then picks one page painter from page. OnPaint calls PaintScene directly when
 * no animation runs. While an animation runs, it renders the scene once into a bitmap and redraws
 * only the animated decor over it each frame, and OnInvalidated marks that bitmap stale. The page
 * painters only read state such as plan, calMonth, dataPath and updateStatus. The handlers change
 * that state, mostly through Program, then call Invalidate or Reload so the next paint shows it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// La fenêtre principale, intégralement dessinée par le code et animée.
/// </summary>
internal partial class MainForm : Form
{
    /// <summary>
    /// Draws a small two-segment arrow centred in r with a 2-pixel round-capped pen: dir 0 points
    /// up, 1 down, 2 left, and any other value right. Up and down arrows are 8 px wide by 5 px
    /// tall, left and right ones 5 px wide by 10 px tall, so r only sets the centre, not the size.
    /// </summary>
    static void Chevron(Graphics g, Rectangle r, int dir, Color c)
    {
        using (Pen p = new Pen(c, 2f))
        {
            p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            p.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            if (dir == 0) g.DrawLines(p, new[] { new PointF(cx - 4f, cy + 2.5f), new PointF(cx, cy - 2.5f), new PointF(cx + 4f, cy + 2.5f) });
            else if (dir == 1) g.DrawLines(p, new[] { new PointF(cx - 4f, cy - 2.5f), new PointF(cx, cy + 2.5f), new PointF(cx + 4f, cy - 2.5f) });
            else if (dir == 2) g.DrawLines(p, new[] { new PointF(cx + 2.5f, cy - 5f), new PointF(cx - 2.5f, cy), new PointF(cx + 2.5f, cy + 5f) });
            else g.DrawLines(p, new[] { new PointF(cx - 2.5f, cy - 5f), new PointF(cx + 2.5f, cy), new PointF(cx - 2.5f, cy + 5f) });
        }
    }

    /// <summary>
    /// Paints the scheduling page from plan and calMonth: a month calendar, the time picker with an
    /// analogue clock and presets, the repetition card for plan.Rec, and a summary of the next run.
    /// Nothing here changes plan; it is only read.
    /// </summary>
    void PaintPlan(Graphics g)
    {
        // Calendrier à gauche, heure à droite : deux cartes côte à côte.
        Box(g, CalRect, Theme.CR + 2f, Theme.Card, Theme.Border);
        // Navigation runs from the current month to 24 months ahead. The previous arrow uses the
        // text colour only when calMonth is after the first of this month, and the next arrow only
        // before that date plus 24 months; otherwise they use the track colour to look disabled.
        DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Chevron(g, PrevRect, 2, calMonth > first ? Theme.Text : Theme.Track);
        Chevron(g, NextRect, 3, calMonth < first.AddMonths(24) ? Theme.Text : Theme.Track);
        // ToTitleCase capitalises the month name, which some cultures write in lower case.
        string title = L.Culture.TextInfo.ToTitleCase(calMonth.ToString("MMMM yyyy", L.Culture));
        Str(g, title, FH(11.5f), Theme.Text,
            new RectangleF(CalRect.X + 50, CalRect.Y + 10, CalRect.Width - 100, 34),
            StringAlignment.Center, StringAlignment.Center);
        for (int c = 0; c < 7; c++)
            Str(g, DayNames[c], FB(8.5f), Theme.Muted,
                new RectangleF(CalRect.X + 15 + c * 40, CalRect.Y + 56, 40, 20),
                StringAlignment.Center, StringAlignment.Center);

        // DayOfWeek counts Sunday as 0, so adding 6 modulo 7 gives a Monday-based index. A month
        // starting on Wednesday (3) gives offset 2, so the first cell shows the Monday two days
        // earlier; a Sunday start (0) gives 6.
        int offset = ((int)calMonth.DayOfWeek + 6) % 7;   // lundi en tête
        // Six rows of seven make 42 cells, enough for any month: the worst case, a 31-day month
        // starting on Sunday, needs 6 + 31 = 37. Leading and trailing cells show days of the
        // neighbouring months.
        for (int r = 0; r < 6; r++)
        {
            for (int c = 0; c < 7; c++)
            {
                DateTime day = calMonth.AddDays(r * 7 + c - offset);
                Rectangle cell = DayCell(r, c);
                bool inMonth = day.Month == calMonth.Month;
                // sel compares with plan.StartDate.Date, so the time of day stored in the start
                // date does not affect which cell is selected.
                bool past = day < DateTime.Today, sel = day == plan.StartDate.Date;
                bool today = day == DateTime.Today;
                // A day gets the run dot only when the schedule is on, the day is not past and
                // plan.Matches accepts it. The selected start day is skipped below because its
                // filled disc already marks it.
                bool run = plan.Enabled && !past && plan.Matches(day);

                // Le jour choisi est rempli en vert, aujourd'hui est cerclé.
                RectangleF disc = new RectangleF(cell.X + 4, cell.Y + 1, 32, 32);
                if (sel) using (var b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, disc);
                else if (today) using (var p = new Pen(Theme.Accent, 1.6f)) g.DrawEllipse(p, disc);
                // Colour priority: the selected day uses the on-accent colour, then days of other
                // months are mixed toward the background at 0.55, then past days at 0.35, and any
                // other day uses the normal text colour.
                Color fc = sel ? Theme.OnAccent : !inMonth
                    ? Theme.Mix(Theme.Muted, Theme.Bg, 0.55)
                    : (past ? Theme.Mix(Theme.Muted, Theme.Bg, 0.35) : Theme.Text);
                Str(g, day.Day.ToString(), FB(9.5f), fc,
                    new RectangleF(disc.X, disc.Y, disc.Width, disc.Height),
                    StringAlignment.Center, StringAlignment.Center);

                // The 4-pixel dot sits under the number at x + 18; the 32-pixel disc starts at x +
                // 4, so both are centred on x + 20.
                if (run && !sel)
                    using (var b = new SolidBrush(Theme.Accent))
                        g.FillEllipse(b, cell.X + 18, cell.Y + 31, 4, 4);
            }
        }

        // --- heure, à droite : une horloge analogique plus deux blocs
        // HH et MM avec flèches ---
        Box(g, TimeRect, Theme.CR + 2f, Theme.Card, Theme.Border);
        Str(g, "Heure du vidage", FH(11f), Theme.Text,
            new RectangleF(TimeRect.X + 20, TimeRect.Y + 12, 250, 22),
            StringAlignment.Near, StringAlignment.Near);
        // The clock is centred horizontally in the time card, 108 px below its top, with a
        // 66-pixel radius.
        float cx = TimeRect.X + TimeRect.Width / 2f;
        float cy = TimeRect.Y + 108;
        float rad = 66;
        using (Brush face = new SolidBrush(Theme.Mix(Theme.Card, Theme.Bg, 0.45)))
        using (Pen ring = new Pen(Theme.Border, 1.6f))
        { g.FillEllipse(face, cx - rad, cy - rad, rad * 2, rad * 2); g.DrawEllipse(ring, cx - rad, cy - rad, rad * 2, rad * 2); }
        // graduations des heures, une par heure
        using (Pen tick = new Pen(Theme.Muted, 1.6f))
            for (int c = 0; c < 12; c++)
            {
                // Angles run clockwise from twelve o'clock at 30° (π/6) per hour. x uses sin and y
                // uses minus cos because screen y grows downward.
                double a = c * Math.PI / 6.0;
                // Ticks at 12, 3, 6 and 9 (c a multiple of 3) start 12 px inside the rim instead
                // of 8, so they are longer; all end 3 px inside.
                float inner = c % 3 == 0 ? rad - 12 : rad - 8, outer = rad - 3;
                g.DrawLine(tick, (float)(cx + inner * Math.Sin(a)), (float)(cy - inner * Math.Cos(a)),
                    (float)(cx + outer * Math.Sin(a)), (float)(cy - outer * Math.Cos(a)));
            }
        // The hour hand advances with the minutes. At 14:30, Hour % 12 is 2, plus 30 / 60 gives
        // 2.5, times 30° is 75°. The minute hand turns 6° per minute, so 30 minutes gives 180°,
        // straight down.
        double h = (plan.Hour % 12 + plan.Minute / 60.0) * Math.PI / 6.0, m = plan.Minute * Math.PI / 30.0;
        using (Pen hourHand = new Pen(Theme.Text, 4)) using (Pen minuteHand = new Pen(Theme.Accent, 3))
        { hourHand.StartCap = hourHand.EndCap = System.Drawing.Drawing2D.LineCap.Round; minuteHand.StartCap = minuteHand.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            // The hour hand reaches half the radius and the minute hand 78% of it.
            g.DrawLine(hourHand, cx, cy, (float)(cx + rad * 0.5 * Math.Sin(h)), (float)(cy - rad * 0.5 * Math.Cos(h)));
            g.DrawLine(minuteHand, cx, cy, (float)(cx + rad * 0.78 * Math.Sin(m)), (float)(cy - rad * 0.78 * Math.Cos(m))); }
        // The pivot is drawn after both hands so it covers the point where they meet.
        using (Brush pivot = new SolidBrush(Theme.Accent)) g.FillEllipse(pivot, cx - 4, cy - 4, 8, 8);

        // flèches HH:MM discrètes au-dessus et en dessous de chaque bloc
        Chevron(g, new Rectangle(HourBlock.X, HourBlock.Y, HourBlock.Width, 26), 0, Theme.Muted);
        // The arrows sit in 26-pixel strips at the top and bottom of each block, and the digits
        // are drawn in the 34-pixel band just below the top strip.
        Chevron(g, new Rectangle(HourBlock.X, HourBlock.Bottom - 26, HourBlock.Width, 26), 1, Theme.Muted);
        Chevron(g, new Rectangle(MinuteBlock.X, MinuteBlock.Y, MinuteBlock.Width, 26), 0, Theme.Muted);
        Chevron(g, new Rectangle(MinuteBlock.X, MinuteBlock.Bottom - 26, MinuteBlock.Width, 26), 1, Theme.Muted);
        // The digit rectangles extend 25 px beyond the block on each side, so the large two-digit
        // text is not clipped by the block's width.
        Str(g, plan.Hour.ToString("00"), FH(26), Theme.Text,
            new RectangleF(HourBlock.X - 25, HourBlock.Y + 26, HourBlock.Width + 50, 34),
            StringAlignment.Center, StringAlignment.Center, true);
        Str(g, ":", FH(24), Theme.Muted,
            new RectangleF(HourBlock.Right, HourBlock.Y + 26, MinuteBlock.X - HourBlock.Right, 34),
            StringAlignment.Center, StringAlignment.Center, false);
        Str(g, plan.Minute.ToString("00"), FH(26), Theme.Text,
            new RectangleF(MinuteBlock.X - 25, MinuteBlock.Y + 26, MinuteBlock.Width + 50, 34),
            StringAlignment.Center, StringAlignment.Center, true);
        for (int c = 0; c < Presets.Length; c++)
        {
            // Presets are matched as text against the plan time formatted as two-digit hour,
            // colon, two-digit minute. A preset is highlighted only if written exactly that way,
            // for example "07:30" and not "7:30".
            bool sel = Presets[c] == plan.Hour.ToString("00") + ":" + plan.Minute.ToString("00");
            Chip(g, ChipRect(c), Presets[c], sel, FB(9));
        }

        // --- répétition ---
        Box(g, RecRect, Theme.CR + 2f, Theme.Card, Theme.Border);
        Str(g, "Répétition", FH(11f), Theme.Text,
            new RectangleF(RecRect.X + 22, RecRect.Y + 10, 300, 22),
            StringAlignment.Near, StringAlignment.Near);
        // Four chips, one per plan.Rec value from 0 to 3; the chip whose index equals plan.Rec is
        // drawn selected.
        for (int p = 0; p < 4; p++) Chip(g, PillRect(p), RecNames[p], plan.Rec == p, FB(9));

        // The content below the chips depends on plan.Rec. 0 is a one-off run, 1 is every
        // plan.Every days with minus and plus chips, and 2 is a weekday selection. Any other value
        // is a monthly run on the start date's day number.
        if (plan.Rec == 0)
            Str(g, "Un seul vidage, à la date et à l'heure choisies.", FB(9.5f), Theme.Muted,
                new RectangleF(RecRect.X + 22, RecRect.Y + 80, 600, 22), StringAlignment.Near, StringAlignment.Center);
        else if (plan.Rec == 1)
        {
            Str(g, "Tous les", FB(10f), Theme.Text,
                new RectangleF(RecRect.X + 22, RecRect.Y + 76, 84, 30), StringAlignment.Near, StringAlignment.Center);
            Chip(g, MinusRect, "-", false, FH(12));
            Str(g, plan.Every.ToString(), FH(13f), Theme.Text,
                new RectangleF(MinusRect.Right, MinusRect.Y, PlusRect.X - MinusRect.Right, 30), StringAlignment.Center, StringAlignment.Center);
            Chip(g, PlusRect, "+", false, FH(12));
            // When Every is 1, the sentence switches to the singular and states that it means
            // every day; any larger value uses the plural.
            Str(g, plan.Every > 1 ? "jours, à partir de la date choisie" : "jour, donc chaque jour, à partir de la date choisie",
                FB(10f), Theme.Muted,
                new RectangleF(PlusRect.Right + 12, RecRect.Y + 76, 300, 30), StringAlignment.Near, StringAlignment.Center);
        }
        else if (plan.Rec == 2)
        {
            // plan.Days is a bit mask. Bit c set highlights the chip labelled DayNames[c], the
            // same label drawn above calendar column c.
            for (int c = 0; c < 7; c++)
                Chip(g, WeekChip(c), DayNames[c], (plan.Days & (1 << c)) != 0, FB(9));
            // The hint starts 22 + 7 × 52 + 8 = 394 px from the card's left edge, just after the
            // seven chips.
            Str(g, "à partir de la date choisie", FB(9.5f), Theme.Muted,
                new RectangleF(RecRect.X + 22 + 7 * 52 + 8, RecRect.Y + 78, 260, 28), StringAlignment.Near, StringAlignment.Center);
        }
        else
            Str(g, "Le " + plan.StartDate.Day + " de chaque mois, à partir de la date choisie.",
                FB(9.5f), Theme.Muted,
                new RectangleF(RecRect.X + 22, RecRect.Y + 80, 600, 22), StringAlignment.Near, StringAlignment.Center);

        // --- résumé ---
        Box(g, SumRect, Theme.CR + 2f,
            plan.Enabled ? Theme.Mix(Theme.Card, Theme.Accent, 0.10) : Theme.Card,
            plan.Enabled ? Color.FromArgb(160, Theme.Accent) : Theme.Border);
        Str(g, "PROCHAIN VIDAGE", FB(8.5f), Theme.Muted,
            new RectangleF(SumRect.X + 22, SumRect.Y + 10, 260, 16), StringAlignment.Near, StringAlignment.Near);
        // Quand la planification est coupée, montrer ce que serait la prochaine
        // échéance si on l'activait : utile pour vérifier l'heure avant de démarrer.
        string txt = NextText();
        // NextText covers the enabled case. When the schedule is disabled, a copy with Enabled
        // forced on is asked for Next, so the user sees when it would run once switched on.
        if (!plan.Enabled)
        {
            // Only the listed fields are copied, and any other Plan property keeps whatever the
            // Plan constructor sets. The real plan is never modified here.
            Plan trial = new Plan() { Enabled = true, StartDate = plan.StartDate, Hour = plan.Hour, Minute = plan.Minute, Rec = plan.Rec, Every = plan.Every, Days = plan.Days };
            DateTime? n = trial.Next();
            // A null result from Next is shown as having no upcoming date.
            txt = n != null ? "Prévu : " + n.Value.ToString(L.DateLong, L.Culture) : "Aucune date à venir";
        }
        Str(g, txt, FH(12.5f), plan.Enabled ? Theme.Text : Theme.Muted,
            new RectangleF(SumRect.X + 22, SumRect.Y + 28, SumRect.Width - 230, 26),
            StringAlignment.Near, StringAlignment.Near, true);
        Str(g, plan.Enabled ? "Planification activée" : "Planification désactivée", FB(9f),
            plan.Enabled ? Theme.Text : Theme.Muted,
            new RectangleF(SwitchRect.X - 170, SwitchRect.Y, 160, SwitchRect.Height), StringAlignment.Far, StringAlignment.Center);
        Switch(g, new RectangleF(SwitchRect.X, SwitchRect.Y, SwitchRect.Width, SwitchRect.Height), plan.Enabled);

        string note = "Sauvegardé automatiquement sur ce PC à chaque changement.";
        Color noteColor = Theme.Muted;
        // The default note is replaced by a warning in the warning colour only when the schedule
        // is on and start-with-Windows is off.
        if (plan.Enabled && !Program.StartWithWindows)
        {
            note = "Astuce : active Démarrer avec Windows (page Automatique) pour que ça marche après un redémarrage.";
            noteColor = Theme.Warn;
        }
        Str(g, note, FB(8.5f), noteColor,
            new RectangleF(SumRect.X + 22, SumRect.Y + 54, SumRect.Width - 44, 18), StringAlignment.Near, StringAlignment.Near, true);
    }

    /// <summary>
    /// Paints the history page: a total card summing Bytes over every entry, then one row per entry
    /// for at most nine entries, in the order LoadHistory returns them. The history is loaded again
    /// through Program.LoadHistory on every paint.
    /// </summary>
    void PaintHistory(Graphics g)
    {
        var all = Program.LoadHistory();
        // The sum is a long, so the total is not limited to int range, and an empty list gives 0.
        long total = all.Sum(x => x.Bytes);
        RectangleF card = new RectangleF(X0, 96, CW, 64);
        Box(g, card, Theme.CR + 2, Theme.Card, Theme.Border);
        Str(g, "TOTAL LIBÉRÉ", FB(8.5f), Theme.Muted,
            new RectangleF(272, 106, 200, 16), StringAlignment.Near, StringAlignment.Near);
        Str(g, Theme.Fmt(total), FH(18), Theme.Text,
            new RectangleF(270, 122, 220, 32), StringAlignment.Near, StringAlignment.Near);
        // The plural is used only above one entry, so a single entry reads in the singular.
        Str(g, all.Count + (all.Count > 1 ? " vidages" : " vidage"), FB(10), Theme.Muted,
            new RectangleF(498, 126, 150, 24), StringAlignment.Near, StringAlignment.Near);

        // With no entries, the list area gets one message and the method returns before the row
        // loop.
        if (all.Count == 0)
        {
            Str(g, "Aucun vidage pour le moment.", FB(10.5f), Theme.Muted,
                new RectangleF(X0, 260, CW, 30), StringAlignment.Center, StringAlignment.Near);
            return;
        }
        // Seules les lignes remplies sont dessinées, neuf au plus.
        int drawn = Math.Min(all.Count, 9);
        for (int i = 0; i < drawn; i++)
        {
            var e = all[i];
            // Rows are 44 px tall on a 50-pixel pitch from y = 176, so the ninth row (i = 8) spans
            // 576 to 620.
            RectangleF row = new RectangleF(X0, 176 + i * 50, CW, 44);
            Box(g, row, Theme.CR, Theme.Card, Theme.Border);
            Str(g, e.When.ToString(L.DateFull, L.Culture), FH(10.5f), Theme.Text,
                new RectangleF(row.X + 20, row.Y, 260, row.Height), StringAlignment.Near, StringAlignment.Center);

            // Any source other than the exact string "Manuel" counts as automatic and gets the
            // accent-tinted tag, while manual entries use the track colour. The tag shows the
            // source string itself.
            bool auto = e.Source != "Manuel";
            RectangleF tag = new RectangleF(row.X + 300, row.Y + 11, 110, 22);
            using (var path = Theme.Round(tag, 11))
            using (var bg = new SolidBrush(auto ? Theme.Mix(Theme.Card, Theme.Accent, 0.35) : Theme.Track))
                g.FillPath(bg, path);
            Str(g, e.Source, FB(8.5f), Theme.Text, tag, StringAlignment.Center, StringAlignment.Center);

            // The size is right-aligned in a 160-pixel box that ends 20 px before the row's right
            // edge.
            Str(g, Theme.Fmt(e.Bytes), FH(10.5f), Theme.Text,
                new RectangleF(row.Right - 180, row.Y, 160, row.Height), StringAlignment.Far, StringAlignment.Center);
        }
    }

    /// <summary>
    /// Paints the settings page as a column of cards at fixed coordinates: folder path with an
    /// existence check, desktop shortcut, update status with the running version, protected-folder
    /// notice, seasonal decor switch and language row. The folder check runs on every paint, so its
    /// status follows the disk without a reload.
    /// </summary>
    void PaintSettings(Graphics g)
    {
        RectangleF card = new RectangleF(X0, 96, CW, 132);
        Box(g, card, Theme.CR + 2, Theme.Card, Theme.Border);
        Str(g, "Dossier RedM", FH(11f), Theme.Text,
            new RectangleF(270, 108, 300, 22), StringAlignment.Near, StringAlignment.Near);
        Str(g, dataPath, FB(9), Theme.Muted,
            new RectangleF(270, 134, 600, 18), StringAlignment.Near, StringAlignment.Near, true);
        bool exists = Directory.Exists(dataPath);
        // Label and colour follow Directory.Exists, which returns false rather than throwing for a
        // missing or inaccessible path.
        Str(g, exists ? "Dossier trouvé" : "Dossier introuvable, choisis le dossier à la main",
            FB(9), exists ? Theme.Green : Theme.Bad,
            new RectangleF(270, 154, 600, 18), StringAlignment.Near, StringAlignment.Near);

        RectangleF sc = new RectangleF(X0, 240, CW, 86);
        Box(g, sc, Theme.CR + 2, Theme.Card, Theme.Border);
        Str(g, "Raccourci sur le bureau", FH(11f), Theme.Text,
            new RectangleF(270, 254, 300, 22), StringAlignment.Near, StringAlignment.Near);
        Str(g, "Crée un raccourci vers ce programme.", FB(9), Theme.Muted,
            new RectangleF(270, 280, 320, 18), StringAlignment.Near, StringAlignment.Near);

        // Mise à jour : version actuelle et bouton de vérification.
        RectangleF up = new RectangleF(X0, 338, CW, 86);
        Box(g, up, Theme.CR + 2, Theme.Card, Theme.Border);
        // Version.ToString(3) keeps major, minor and build and drops the revision; the About page
        // uses the same format.
        string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        Str(g, "Mises à jour, version " + ver, FH(11f), Theme.Text,
            new RectangleF(270, 352, 320, 22), StringAlignment.Near, StringAlignment.Near);
        // An empty updateStatus shows the default sentence; DoUpdate fills it in when a manual
        // check starts.
        Str(g, updateStatus.Length > 0 ? updateStatus : "Le programme vérifie tout seul au démarrage.", FB(9), Theme.Muted,
            new RectangleF(270, 378, 374, 36), StringAlignment.Near, StringAlignment.Near);

        RectangleF prot = new RectangleF(X0, 436, CW, 54);
        Box(g, prot, Theme.CR + 2, Theme.ProtFill, Color.FromArgb(100, Theme.Green));
        Str(g, "Dossier protégé", FH(11f), Theme.Text,
            new RectangleF(270, 448, 300, 22), StringAlignment.Near, StringAlignment.Near);
        Str(g, protectedName + " ne peut jamais être supprimé par ce programme, même par erreur.", FB(9), Theme.Green,
            new RectangleF(270, 468, 600, 18), StringAlignment.Near, StringAlignment.Near);   // largeur = zone de texte

        Box(g, SeasonRow, Theme.CR + 2, Theme.Card, Theme.Border);
        Str(g, "Décors de saison", FH(11f), Theme.Text,
            new RectangleF(270, SeasonRow.Y + 12, 300, 22), StringAlignment.Near, StringAlignment.Near);
        Str(g, "Halloween, Noël, Nouvel An et Saint Valentin s'activent tout seuls aux bonnes dates.",
            FB(9), Theme.Muted, new RectangleF(270, SeasonRow.Y + 38, 524, 18), StringAlignment.Near, StringAlignment.Near);
        // The switch shows Program.SeasonalDecor as it is at each paint, at a fixed x of 822 px.
        Switch(g, new RectangleF(822, SeasonRow.Y + 20, 46, 26), Program.SeasonalDecor);

        Box(g, LangRow, Theme.CR + 2, Theme.Card, Theme.Border);
        Str(g, "Langue / Language", FH(11f), Theme.Text,
            new RectangleF(270, LangRow.Y + 10, 300, 22), StringAlignment.Near, StringAlignment.Near);
        Str(g, "Choisis la langue de l'application.", FB(9), Theme.Muted,
            new RectangleF(270, LangRow.Y + 34, 300, 18), StringAlignment.Near, StringAlignment.Near);
    }

    /// <summary>
    /// Paints the About page as one card centred on cx: logo, name, version, a credit line followed
    /// by an emblem image, a description, and a disclaimer under the card. Both images are
    /// optional, and a null image leaves its space empty.
    /// </summary>
    void PaintAbout(Graphics g)
    {
        RectangleF card = new RectangleF(X0, 96, CW, 400);
        Box(g, card, Theme.CR + 4, Theme.Card, Theme.Border);
        float cx = X0 + CW / 2f;      // axe de la page, partagé entre les éléments

        // Page À propos : le logo au-dessus du nom du programme.
        if (logoImg != null)
        {
            // InterpolationMode is set on the shared Graphics and stays in effect for everything
            // drawn after it in this paint.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(logoImg, cx - 56, 120, 112, 112);
        }

        Str(g, "RedM Clean", FH(22), Theme.Text,
            new RectangleF(X0, 242, CW, 36), StringAlignment.Center, StringAlignment.Near);
        Str(g, "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
            FB(9.5f), Theme.Muted, new RectangleF(X0, 278, CW, 20), StringAlignment.Center, StringAlignment.Near);

        // Ligne de crédit suivie de l'emblème de la communauté, centrées ensemble.
        string bellevioIntro = "Créé par Noa pour Cercle Azur";
        // The credit text is measured so the text, a 12-pixel gap and the 44-pixel emblem can be
        // centred as one group. With a measured width of 200 px the group is 256 px wide: the text
        // starts at cx − 128 and the emblem at cx + 84.
        float introW = g.MeasureString(bellevioIntro, FH(12), 600, StringFormat.GenericTypographic).Width;
        float bellevioX = cx - ((introW + 12 + 44) / 2f);
        // The layout rectangle leaves 20 px of slack beyond the measured width.
        Str(g, bellevioIntro, FH(12), Theme.Text,
            new RectangleF(bellevioX, 322, introW + 20, 28), StringAlignment.Near, StringAlignment.Near);
        if (bellevioImg != null)
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // The emblem starts 10 px above the text's box, so its 44-pixel height is roughly
            // centred on the 28-pixel text line.
            g.DrawImage(bellevioImg, bellevioX + introW + 12, 312, 44, 44);
        }
        Str(g, "Vide le cache de RedM en un clic, sans toucher à " + protectedName + ".",
            FB(9.5f), Theme.Muted, new RectangleF(X0, 372, CW, 20), StringAlignment.Center, StringAlignment.Near);
        Str(g, "Aucun lien avec Rockstar Games ni Cfx.re.", FB(8.5f), Theme.Muted,
            new RectangleF(X0, 504, CW, 18), StringAlignment.Center, StringAlignment.Near);
    }

    /// <summary>
    /// Any invalidation outside an animation frame marks the cached scene stale, so the next
    /// animated paint rebuilds it. While inAnim is set, invalidations only trigger a repaint and
    /// the cache is reused.
    /// </summary>
    protected override void OnInvalidated(InvalidateEventArgs e)
    {
        if (!inAnim) baseDirty = true;
        base.OnInvalidated(e);
    }

    /// <summary>
    /// Without a running animTimer, the scene is painted directly. During an animation, the static
    /// scene goes into baseCache only when the cache is missing, resized or dirty. Each frame then
    /// copies it in one DrawImage and draws the moving decor on top.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        bool animating = animTimer != null && animTimer.Enabled;
        if (!animating)
        {
            PaintScene(g);                 // rendu habituel, statique
            return;
        }

        // Le fond, la barre latérale et les cartes ne changent pas pendant une
        // animation : ils sont dessinés une fois dans un cache, puis reproduits
        // d'un coup. Seuls les décors animés sont redessinés à chaque image.
        if (baseCache == null || baseCache.Width != Width || baseCache.Height != Height)
        {
            // A size change replaces the bitmap and forces the scene to be redrawn into it.
            if (baseCache != null) baseCache.Dispose();
            // A format without alpha is enough because PaintScene clears to the opaque background
            // colour first.
            baseCache = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            baseDirty = true;
        }
        if (baseDirty)
        {
            using (Graphics bg = Graphics.FromImage(baseCache))
                PaintScene(bg);
            // The flag is reset only after the whole scene has been drawn into the cache.
            baseDirty = false;
        }
        g.DrawImage(baseCache, 0, 0, Width, Height);
        // Smoothing is applied again on the screen Graphics because the cache was drawn through a
        // separate Graphics object whose settings do not carry over.
        Theme.Smooth(g);
        DrawDecorAnimated(g);
    }

    /// <summary>
    /// Draw order sets the layering: clear, sidebar, header, the current page, static decor, the
    /// banner if any, and last the window outline on top. Page values 0 to 6 map to their painters,
    /// and any other value shows the About page.
    /// </summary>
    void PaintScene(Graphics g)
    {
        Theme.Smooth(g);
        g.Clear(Theme.Bg);
        DrawSidebar(g);
        DrawHeader(g);
        switch (page)
        {
            case 0: PaintClean(g); break;
            case 1: PaintLaunch(g); break;
            case 2: PaintAuto(g); break;
            case 3: PaintPlan(g); break;
            case 4: PaintDiag(g); break;
            case 5: PaintHistory(g); break;
            case 6: PaintSettings(g); break;
            default: PaintAbout(g); break;
        }
        DrawDecorStatic(g);
        if (banner != null) DrawBanner(g);
        // The outline is inset half a pixel and is two pixels smaller than the form, so the
        // 1-pixel pen falls inside the window edge.
        using (var p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), Theme.WR))
        using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, p);
    }

    // ---------------------------------------------------------------
    // Interactions
    // ---------------------------------------------------------------
    void DoClose(object s, EventArgs e) => Close();

    void DoMinimize(object s, EventArgs e) => WindowState = FormWindowState.Minimized;

    /// <summary>
    /// Runs when a list item changes: refreshes the button, saves the checked items through
    /// Program.SaveChecks, then repaints.
    /// </summary>
    void ItemChanged(object s, EventArgs e)
    {
        UpdateButton();
        Program.SaveChecks(list.Items);
        Invalidate();
    }

    void DoClear(object s, EventArgs e) => Clear(false, null);

    void DoClearAndPlay(object s, EventArgs e) => Clear(true, null);

    /// <summary>
    /// dataPath is read again from Program.DataPath before reloading, so a changed path is picked
    /// up.
    /// </summary>
    void DoReload(object s, EventArgs e)
    {
        dataPath = Program.DataPath;
        Reload(false);
    }

    void DoOpen(object s, EventArgs e) => OpenOrBrowse();

    void DoClearHist(object s, EventArgs e)
    {
        // Confirmation : l'historique des chiffres disparaît d'un coup.
        if (Msg.Show(this, "Effacer tout l'historique ?", "Historique",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // History is cleared only after a Yes answer, then the page is repainted to show its
            // empty state.
            Program.ClearHistory();
            Invalidate();
        }
    }

    void DoBrowse(object s, EventArgs e) => BrowseFolder();

    /// <summary>
    /// Drops the saved folder, takes whatever Program.DataPath now returns, and reloads with true,
    /// where DoReload passes false.
    /// </summary>
    void DoForget(object s, EventArgs e)
    {
        Program.ForgetSavedPath();
        dataPath = Program.DataPath;
        Reload(true);
        Invalidate();
    }

    void DoOpenFolder(object s, EventArgs e)
    {
        // Nothing happens when the folder is missing. The path is wrapped in quotes so Explorer
        // receives it as a single argument even when it contains spaces.
        if (Directory.Exists(dataPath)) Process.Start("explorer.exe", "\"" + dataPath + "\"");
    }

    void DoShortcut(object s, EventArgs e)
    {
        // Crée le raccourci Bureau ; le résultat (ou l'échec) est affiché dans
        // la page même, qui se rafraîchit ci-dessous.
        Program.CreateShortcut();
        // RefreshSettings runs after the shortcut attempt and before the repaint.
        RefreshSettings();
        Invalidate();
    }

    void DoUpdate(object s, EventArgs e)
    {
        // Si une version est proposée, le bouton l'installe ; sinon il sert
        // à vérifier.
        if (updateUrl != null) InstallUpdate();
        else
        {
            // The waiting status is set and a repaint requested before CheckUpdate is called.
            updateStatus = "Vérification en cours...";
            Invalidate();
            // clic sur le bouton = vérification manuelle : elle annonce le
            // résultat, contrairement au contrôle silencieux du démarrage
            CheckUpdate(true);
        }
    }

    /// <summary>
    /// Switches the interface language by calling ChangeLang with true.
    /// </summary>
    void DoFrench(object s, EventArgs e) => ChangeLang(true);
}
