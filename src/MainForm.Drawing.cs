/*
 * Paints the form's custom interface with GDI+: theme decorations, the navigation sidebar, the
 * page header, and the cleaning and automatic-clearing pages, and also builds the clickable
 * regions of the scheduling page. The drawing helpers (Str, Box, Switch, NavIcon, Chip) create and
 * dispose their own brushes, pens and paths on each call. FH and FB instead keep fonts in the
 * shared fonts dictionary so they are reused across paints. The page painters only read form state
 * such as page, hoverNav, list, plan and statusText. PlanTargets pairs rectangles with actions
 * that change plan or calMonth, then call PlanChanged or Invalidate so the next paint shows the
 * change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    // ===== thème « Saint-Valentin » : cœurs flottants =====
    private void DecorValentinStatic(Graphics g)
    {
        // Fixed decorations; the last heart is placed from Height, so it stays 34 px above the
        // bottom edge when the form is resized.
        Garland(g, true);
        Heart(g, 66, 28, 8, Color.FromArgb(255, 77, 136));
        CupidHeart(g, 188, Height - 34);
    }

    private void DecorValentinAnim(Graphics g)
    {
        // Each flake is drawn as a heart that sways sideways: x = X0 + sin(Phase) * Amp, so with
        // X0 = 100 and Amp = 12, Phase π/2 gives 112 and Phase 3π/2 gives 88; Phase and Y are only
        // read here.
        foreach (Flake f in flakes)
        {
            float x = f.X0 + (float)Math.Sin(f.Phase) * f.Amp;
            Heart(g, x, f.Y, f.R, Color.FromArgb(f.A, f.C));
        }
    }

    // ===== polices et dessin des composants =====
    private Font FH(float s) { string k = "H" + s; Font f; if (!fonts.TryGetValue(k, out f)) { f = Theme.H(s); fonts[k] = f; } return f; }
    /// <summary>
    /// Like FH, the cache key is a kind letter plus the size's text, so FB(9) and FH(9) use "B9"
    /// and "H9" and never collide; fonts stay in the dictionary for reuse, so callers must not
    /// dispose them.
    /// </summary>
    private Font FB(float s) { string k = "B" + s; Font f; if (!fonts.TryGetValue(k, out f)) { f = Theme.B(s); fonts[k] = f; } return f; }

    /// <summary>
    /// Draws the L.T form of s inside r with the given horizontal and vertical alignment; the brush
    /// and format live only for this call.
    /// </summary>
    private static void Str(Graphics g, string s, Font f, Color c, RectangleF r,
        StringAlignment h = StringAlignment.Near, StringAlignment v = StringAlignment.Near, bool ellipsis = false)
    {
        using (SolidBrush b = new SolidBrush(c))
        using (StringFormat sf = new StringFormat { Alignment = h, LineAlignment = v })
        {
            // NoWrap is needed so the trimming shows one shortened line ending in an ellipsis
            // instead of wrapping onto hidden lines.
            if (ellipsis) { sf.Trimming = StringTrimming.EllipsisCharacter; sf.FormatFlags = StringFormatFlags.NoWrap; }
            g.DrawString(L.T(s), f, b, r, sf);
        }
    }

    /// <summary>
    /// Fills first, then outlines the same rounded path, so the one-pixel border sits on top of the
    /// fill.
    /// </summary>
    private static void Box(Graphics g, RectangleF r, float rad, Color fill, Color border)
    {
        using (GraphicsPath p = Theme.Round(r, rad))
        using (SolidBrush b = new SolidBrush(fill))
        using (Pen pen = new Pen(border))
        { g.FillPath(b, p); g.DrawPath(pen, p); }
    }

    // interrupteur à glissière : rail plein quand actif, bouton à droite
    private static void Switch(Graphics g, RectangleF r, bool on)
    {
        // A corner radius of half the height turns the track into a pill; only the off state gets
        // an outline.
        using (GraphicsPath p = Theme.Round(r, r.Height / 2))
        {
            using (SolidBrush b = new SolidBrush(on ? Theme.Accent : Theme.Track))
            { g.FillPath(b, p); if (!on) using (Pen pen = new Pen(Theme.Border)) g.DrawPath(pen, p); }
        }
        // The knob is a circle inset 3 px on every side: for a 46x26 track at x 822 the knob is 20
        // px, at x 845 when on and x 825 when off.
        float knob = r.Height - 6;
        float kx = on ? r.Right - knob - 3 : r.X + 3;
        using (SolidBrush b = new SolidBrush(on ? Theme.OnAccent : Theme.Muted))
            g.FillEllipse(b, kx, r.Y + 3, knob, knob);
    }

    // petit dessin vectoriel d'une entree de navigation
    private static void NavIcon(Graphics g, int idx, RectangleF r, Color c)
    {
        // Draws into a 20x20 area from r's top-left corner, so r's size is ignored; indexes 0 to 6
        // have their own shapes and any other index falls to the default icon.
        using (Pen p = new Pen(c, 1.8f))
        using (SolidBrush fill = new SolidBrush(c))
        {
            p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
            float x = r.X, y = r.Y;
            switch (idx)
            {
                case 1: // un triangle plein
                    g.FillPolygon(fill, new[]
                    {
                        new PointF(x+6,y+3), new PointF(x+6,y+17), new PointF(x+17,y+10)
                    });
                    break;
                case 0: // une corbeille
                    g.DrawLine(p, x+3, y+5, x+17, y+5);          //couvercle
                    g.DrawLine(p, x+8, y+2.5f, x+12, y+2.5f);   //poignee
                    g.DrawLines(p, new[] {                       //corps
                        new PointF(x+4.5f, y+8), new PointF(x+6, y+17.5f),
                        new PointF(x+14, y+17.5f), new PointF(x+15.5f, y+8) });
                    break;
                case 2: // une horloge
                    g.DrawEllipse(p, x+2, y+2, 16, 16);
                    g.DrawLines(p, new[] { new PointF(x+10,y+5.5f), new PointF(x+10,y+10), new PointF(x+13.5f,y+12) });
                    break;
                case 3: // un calendrier au trait
                    g.DrawRectangle(p, x+2.5f, y+4, 15, 13.5f);
                    g.DrawLine(p, x+2.5f, y+8.5f, x+17.5f, y+8.5f);
                    g.DrawLine(p, x+6.5f, y+2, x+6.5f, y+5.5f);
                    g.DrawLine(p, x+13.5f, y+2, x+13.5f, y+5.5f);
                    break;
                case 4: // un trace de pouls
                    g.DrawLines(p, new[] {
                        new PointF(x+1, y+10), new PointF(x+6, y+10), new PointF(x+8.5f, y+4),
                        new PointF(x+11.5f, y+16), new PointF(x+14, y+10), new PointF(x+19, y+10) });
                    break;
                case 5: // une liste a puces
                    for (int i = 0; i < 3; i++)
                    {
                        // Three bullets 5.5 px apart (y+4, y+9.5, y+15); each line sits at y+5.3,
                        // the centre of its 2.6 px bullet.
                        g.FillEllipse(fill, x + 2, y + 4 + i * 5.5f, 2.6f, 2.6f);
                        g.DrawLine(p, x + 7, y + 5.3f + i * 5.5f, x + 18, y + 5.3f + i * 5.5f);
                    }
                    break;
                case 6: // un engrenage
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight spokes at 45° steps run from radius 6.5 to 9 around the centre
                        // (x+10, y+10), outside the 10 px inner circle.
                        double a = i * Math.PI / 4;
                        g.DrawLine(p, (float)(x + 10 + 6.5 * Math.Cos(a)), (float)(y + 10 + 6.5 * Math.Sin(a)),
                            (float)(x + 10 + 9 * Math.Cos(a)), (float)(y + 10 + 9 * Math.Sin(a)));
                    }
                    g.DrawEllipse(p, x + 5, y + 5, 10, 10);
                    break;
                default: // un « i » d'information dans un cercle
                    g.DrawEllipse(p, x + 2, y + 2, 16, 16);
                    g.FillEllipse(fill, x + 8.8f, y + 5.2f, 2.4f, 2.4f);
                    g.DrawLine(p, x + 10, y + 9, x + 10, y + 14.5f);
                    break;
            }
        }
    }

    // ------------------------------------------------------ colonne de navigation
    private void DrawSidebar(Graphics g)
    {
        // A background brighter than 0.6 counts as light; idle items are then mixed toward the
        // text colour for contrast, and the column is darkened less (0.05 instead of 0.35 toward
        // black).
        bool light = Theme.Bg.GetBrightness() > 0.6f;
        Color idle = light ? Theme.Mix(Theme.Muted, Theme.Text, 0.65) : Theme.Muted;
        using (SolidBrush sb = new SolidBrush(light ? Theme.Mix(Theme.Bg, Color.Black, 0.05) : Theme.Mix(Theme.Bg, Color.Black, 0.35)))
            g.FillRectangle(sb, 0, 0, SW, Height);
        // The separator line sits exactly at x = SW, the column's right edge.
        using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, SW, 0, SW, Height);

        //la marque
        if (logoImg != null) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(logoImg, 20, 22, 46, 46); }
        // The brand is two stacked lines at y 22 and 43, beside the 46 px logo that ends at x 66.
        Str(g, "RedM", FH(13), Theme.Text, new RectangleF(74, 22, 140, 24));
        Str(g, "Clean", FH(13), Theme.Accent, new RectangleF(74, 43, 140, 24));

        // entrees de navigation : surlignage, barre d'accent, icone, libelle
        for (int i = 0; i < NavNames.Length; i++)
        {
            Rectangle r = NavRect(i);
            // The active entry gets a Card fill with a border; an entry that is only hovered gets
            // a lighter mix with a transparent border.
            bool act = i == page, hov = i == hoverNav;
            if (act || hov)
                Box(g, r, Theme.CR, act ? Theme.Card : Theme.Mix(Theme.Card, Theme.Bg, 0.5), act ? Theme.Border : Color.Transparent);
            if (act)
            {
                // The accent bar is 4 px wide and inset 11 px top and bottom, so a 44 px row gets
                // a 22 px bar.
                using (GraphicsPath bar = Theme.Round(new RectangleF(r.X, r.Y + 11, 4, r.Height - 22), 2))
                using (SolidBrush ab = new SolidBrush(Theme.Accent)) g.FillPath(ab, bar);
            }
            // Centres the 20 px icon vertically: a 44 px row puts it 12 px below the row's top;
            // the label starts 50 px in.
            NavIcon(g, i, new RectangleF(r.X + 18, r.Y + (r.Height - 20) / 2f, 20, 20), act ? Theme.Accent : idle);
            Str(g, NavNames[i], FH(10.5f), act ? Theme.Text : idle,
                new RectangleF(r.X + 50, r.Y, r.Width - 54, r.Height), StringAlignment.Near, StringAlignment.Center);
        }

        //signature et numero de version, en bas de la colonne
        using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, 16, Height - 122, SW - 16, Height - 122);
        string signature = "Créé par Sam pour BELLEVIO";
        Str(g, signature, FB(9), Theme.Muted, new RectangleF(20, Height - 112, 190, 20));
        if (bellevioImg != null)
        {
            // The logo sits 14 px after the measured width of the signature, as drawn in the
            // current language.
            float lw = g.MeasureString(L.T(signature), FB(9), 300, StringFormat.GenericTypographic).Width;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(bellevioImg, 20 + lw + 14, Height - 115, 24, 24);
        }
        string ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        Str(g, "Version " + ver, FB(9), Theme.Muted, new RectangleF(20, Height - 82, 190, 20));

        //pastille de mise a jour, seulement quand une version plus recente existe
        if (updateUrl != null)
        {
            // Drawn only while updateUrl is set; the radius of 14 rounds the pill in UpdatePill.
            using (GraphicsPath p = Theme.Round(UpdatePill, 14))
            using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillPath(b, p);
            Str(g, "Nouvelle version " + updateVersion, FB(9), Theme.OnAccent, UpdatePill, StringAlignment.Center, StringAlignment.Center);
        }
    }

    // ------------------------------------------------------- en-tete du volet
    private void DrawHeader(Graphics g)
    {
        // page indexes both PageTitles and PageSubs, so it must be a valid index in each.
        Str(g, PageTitles[page], FH(20), Theme.Text, new RectangleF(X0, 20, 544, 34));
        Str(g, PageSubs[page], FB(9.5f), Theme.Muted, new RectangleF(X0, 56, CW, 20));
    }

    // ===================================================== page : Nettoyage
    private void PaintClean(Graphics g)
    {
        // size adds up every listed folder and freed only the checked ones; an empty list gives 0
        // for both.
        long size = list.Items.Sum(x => x.Size), freed = list.Items.Where(x => x.Checked).Sum(x => x.Size);

        //espace libérable, en haut
        RectangleF hero = new RectangleF(X0, 96, CW, 92);
        // An angle of 0 runs the gradient left to right, from an accent-tinted card colour to the
        // plain card colour.
        using (GraphicsPath p = Theme.Round(hero, Theme.CR + 4))
        using (LinearGradientBrush b = new LinearGradientBrush(hero, Theme.Mix(Theme.Card, Theme.Accent, 0.16), Theme.Card, 0f))
        using (Pen pen = new Pen(Theme.Border))
        { g.FillPath(b, p); g.DrawPath(pen, p); }
        Str(g, "ESPACE RÉCUPÉRABLE", FB(9), Theme.Muted, new RectangleF(X0 + 24, 108, 300, 18));
        Str(g, Theme.Fmt(freed), FH(28), Theme.Text, new RectangleF(X0 + 22, 126, 360, 50));
        int count = list.Items.Count(x => x.Checked);
        // Right-aligned summary, for example "3 sur 10 dossiers cochés" when 3 of 10 items are
        // checked.
        Str(g, count + " sur " + list.Items.Count + " dossiers cochés", FB(9.5f), Theme.Muted, new RectangleF(X0 + 344, 112, 276, 20), StringAlignment.Far);
        Str(g, "Total en cache : " + Theme.Fmt(size), FB(9.5f), Theme.Muted, new RectangleF(X0 + 344, 136, 276, 20), StringAlignment.Far);

        Str(g, "Dossiers à nettoyer", FH(10), Theme.Text, new RectangleF(X0 + 2, 198, 300, 20));

        //bandeau du dossier protégé, en bas
        RectangleF ok = new RectangleF(X0, 456, CW, 56);
        // The protected-folder banner uses a green border at alpha 100 over ProtFill.
        Box(g, ok, Theme.CR, Theme.ProtFill, Color.FromArgb(100, Theme.Green));
        // A padlock: the arc from 180° through 180° more draws the upper half of an ellipse as the
        // shackle, and the filled rounded body starts at y 480 below it.
        using (Pen thin = new Pen(Theme.Green, 2.2f))
            g.DrawArc(thin, X0 + 24, 472, 12, 14, 180, 180);
        using (SolidBrush b = new SolidBrush(Theme.Green))
        using (GraphicsPath p = Theme.Round(new RectangleF(X0 + 20, 480, 20, 15), 3)) g.FillPath(b, p);
        Str(g, protectedName, FH(11), Theme.Text, new RectangleF(304, 463, 300, 22));
        Str(g, "Protégé, jamais supprimé", FB(8.5f), Theme.Green, new RectangleF(305, 485, 300, 18));
        Str(g, Theme.Fmt(protectedSize), FH(10.5f), Theme.Muted, new RectangleF(X0 + 484, 474, 138, 22), StringAlignment.Far);

        // Centred status line that shows the current statusText in statusColor.
        Str(g, statusText, FB(9), statusColor, new RectangleF(X0, 518, CW, 16), StringAlignment.Center);
    }

    // ================================================= page : Vider automatiquement
    private void PaintAuto(Graphics g)
    {
        // t and des are indexed by card position 0..1; ModeOf turns a position into a stored mode,
        // and comparing it with Program.AutoMode picks the highlighted card.
        string[] t = { "Désactivé", "À chaque fermeture de RedM" };
        string[] des = { "Tu vides le cache à la main, quand tu veux.", "Le cache est vidé dès que le jeu se ferme. Le lancement suivant est plus long." };
        int cur = Program.AutoMode;
        for (int i = 0; i < 2; i++)
        {
            Rectangle r = OptRect(i);
            bool on = ModeOf(i) == cur;
            Box(g, r, Theme.CR + 2, on ? Theme.Mix(Theme.Card, Theme.Accent, 0.10) : Theme.Card, on ? Color.FromArgb(160, Theme.Accent) : Theme.Border);
            // 22 px radio ring; the 12 px dot is inset 5 px on each side (5 + 12 + 5 = 22), so it
            // is centred.
            RectangleF disc = new RectangleF(r.X + 24, r.Y + 31, 22, 22);
            using (Pen p = new Pen(on ? Theme.Accent : Theme.Muted, 1.8f)) g.DrawEllipse(p, disc);
            if (on) using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, disc.X + 5, disc.Y + 5, 12, 12);
            Str(g, t[i], FH(11.5f), Theme.Text, new RectangleF(r.X + 62, r.Y + 17, r.Width - 90, 24));
            Str(g, des[i], FB(9.5f), Theme.Muted, new RectangleF(r.X + 62, r.Y + 46, r.Width - 90, 22));
        }
        RectangleF box = new RectangleF(X0, 292, CW, 92);
        Box(g, box, Theme.CR + 2, Theme.Card, Theme.Border);
        DateTime last = Program.LastClean;
        // DateTime.MinValue marks "never cleared"; any other value is formatted with L.DateFull in
        // L.Culture.
        string lastText = last == DateTime.MinValue ? "Jamais" : last.ToString(L.DateFull, L.Culture);
        Str(g, "DERNIER VIDAGE", FB(8.5f), Theme.Muted, new RectangleF(X0 + 24, 308, 280, 16));
        Str(g, lastText, FH(13), Theme.Text, new RectangleF(X0 + 24, 328, 290, 26));
        Str(g, "PROCHAIN VIDAGE PLANIFIÉ", FB(8.5f), Theme.Muted, new RectangleF(X0 + 322, 308, 280, 16));
        // The ellipsis keeps a long next-run text on one line within its 302 px box.
        Str(g, plan.Enabled ? NextText() : "Aucun, va dans Planification", FH(11), Theme.Text, new RectangleF(X0 + 322, 328, 302, 26), ellipsis: true);

        //démarrage avec Windows, le réglage indispensable au reste du programme
        Box(g, WinRowRect, Theme.CR + 2, Theme.Card, Theme.Border);
        Str(g, "Démarrer avec Windows", FH(11), Theme.Text, new RectangleF(X0 + 24, 408, 400, 22));
        Str(g, "Sans ça, les vidages automatiques et planifiés ne marchent qu'après avoir lancé le programme.", FB(9), Theme.Muted, new RectangleF(X0 + 24, 434, 524, 20));
        Switch(g, new RectangleF(822, 420, 46, 26), Program.StartWithWindows);

        Box(g, AlertRowRect, Theme.CR + 2, Theme.Card, Theme.Border);
        Str(g, "Alerte après un plantage", FH(11), Theme.Text, new RectangleF(X0 + 24, AlertRowRect.Y + 12, 400, 22));
        Str(g, "Une notification te dit pourquoi RedM a planté et propose de corriger.", FB(9), Theme.Muted, new RectangleF(X0 + 24, AlertRowRect.Y + 38, 524, 20));
        Switch(g, new RectangleF(822, AlertRowRect.Y + 22, 46, 26), Program.CrashAlerts);
        Str(g, "Les dossiers vidés sont ceux cochés dans Nettoyage. Le dossier " + protectedName + " n'est jamais touché.", FB(9), Theme.Muted, new RectangleF(X0, 562, CW, 36));
    }

    /// <summary>
    /// Calendar cells are 40x38 and offset 15 and 84 from CalRect; row 1, column 2 starts at
    /// CalRect.X + 95, CalRect.Y + 122.
    /// </summary>
    private static Rectangle DayCell(int row, int col) { return new Rectangle(CalRect.X + 15 + col * 40, CalRect.Y + 84 + row * 38, 40, 38); }
    /// <summary>
    /// Pills step 152 px and are 142 wide, leaving 10 px gaps; chips below step 78 for 70 wide, and
    /// week chips step 52 for 44 wide.
    /// </summary>
    private static Rectangle PillRect(int i) { return new Rectangle(RecRect.X + 22 + i * 152, RecRect.Y + 38, 142, 32); }
    private static Rectangle ChipRect(int i) { return new Rectangle(TimeRect.X + 12 + i * 78, TimeRect.Y + 290, 70, 28); }
    private static Rectangle WeekChip(int i) { return new Rectangle(RecRect.X + 22 + i * 52, RecRect.Y + 78, 44, 28); }

    // zones cliquables de la planification et leurs actions
    private List<KeyValuePair<Rectangle, Action>> PlanTargets()
    {
        // The list is rebuilt on each call; hits.Add fills it, and the pick objects keep hits so
        // their Apply can reach the form.
        var t = new List<KeyValuePair<Rectangle, Action>>();
        var hits = new HitTargets { Targets = t, Form = this };
        Action<Rectangle, Action> add = hits.Add;
        DateTime thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Month paging stops at the current month going back and at 24 months ahead going forward,
        // because the arrow is not registered at either limit.
        if (calMonth > thisMonth) add(PrevRect, () => { calMonth = calMonth.AddMonths(-1); Invalidate(); });
        if (calMonth < thisMonth.AddMonths(24)) add(NextRect, () => { calMonth = calMonth.AddMonths(1); Invalidate(); });
        // Turns DayOfWeek (Sunday = 0) into a Monday-first offset: Sunday gives 6 and Monday gives
        // 0; a month starting on Wednesday gives 2, so cell (0,0) is two days before the 1st.
        int first = ((int)calMonth.DayOfWeek + 6) % 7;
        for (int row = 0; row < 6; row++)
            for (int col = 0; col < 7; col++)
            {
                DateTime d = calMonth.AddDays(row * 7 + col - first);
                // Days before today get no target and cannot be clicked; today itself stays
                // clickable.
                if (d < DateTime.Today) continue;
                add(DayCell(row, col), new DatePick { Hits = hits, date = d }.Apply);
            }
        // The top strip of each block steps up and the bottom strip steps down, with wrap-around:
        // (23 + 1) % 24 = 0, (0 + 23) % 24 = 23, and minutes move in 5s, so 55 + 5 gives 0 and 0 +
        // 55 gives 55.
        add(new Rectangle(HourBlock.X, HourBlock.Y, HourBlock.Width, 26), () => { plan.Hour = (plan.Hour + 1) % 24; PlanChanged(); });
        add(new Rectangle(HourBlock.X, HourBlock.Bottom - 26, HourBlock.Width, 26), () => { plan.Hour = (plan.Hour + 23) % 24; PlanChanged(); });
        add(new Rectangle(MinuteBlock.X, MinuteBlock.Y, MinuteBlock.Width, 26), () => { plan.Minute = (plan.Minute + 5) % 60; PlanChanged(); });
        add(new Rectangle(MinuteBlock.X, MinuteBlock.Bottom - 26, MinuteBlock.Width, 26), () => { plan.Minute = (plan.Minute + 55) % 60; PlanChanged(); });
        for (int i = 0; i < Presets.Length; i++)
            add(ChipRect(i), new TimePick { Hits = hits, preset = Presets[i] }.Apply);
        for (int i = 0; i < 4; i++)
            add(PillRect(i), new RecurrencePick { Hits = hits, rec = i }.Apply);
        // The interval stepper exists only for recurrence 1 and keeps Every between 1 and 60.
        if (plan.Rec == 1)
        {
            add(MinusRect, () => { if (plan.Every > 1) { plan.Every--; PlanChanged(); } });
            add(PlusRect, () => { if (plan.Every < 60) { plan.Every++; PlanChanged(); } });
        }
        if (plan.Rec == 2)
            for (int i = 0; i < 7; i++)
            {
                // The weekly day chips toggle bits 1 << i, which are the values 1 to 64 for i =
                // 0..6.
                add(WeekChip(i), new DayToggle { Hits = hits, bit = 1 << i }.Apply);
            }
        // The schedule switch goes through ToggleSchedule, which may show dialogs.
        add(SwitchRect, () => ToggleSchedule());
        return t;
    }

    //active ou desactive la planification, avec confirmation a l'activation
    private void ToggleSchedule()
    {
        // Enabling needs checks: a one-off plan (Rec 0) must lie in the future, and the user must
        // answer Yes; turning the plan off happens at once.
        if (!plan.Enabled)
        {
            bool okDate;
            if (plan.Rec == 0)
            {
                // The run time is StartDate's date part plus Hour and Minute; a time equal to now
                // also counts as too early.
                DateTime when = plan.StartDate.Date.AddHours(plan.Hour).AddMinutes(plan.Minute);
                okDate = when > DateTime.Now;
            }
            else okDate = true;
            if (!okDate)
            {
                Msg.Show(this, "Choisis une date et une heure dans le futur pour un vidage unique.", "Planification", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Any answer other than Yes returns early, so the plan stays disabled and PlanChanged
            // is not called.
            if (Msg.Show(this, "Le cache sera vidé sans te demander, à l'heure prévue, quand RedM est fermé.\n\nSi RedM est ouvert à ce moment, le vidage attend qu'il soit fermé.\nSi le PC est éteint, le vidage a lieu au prochain lancement du programme.\n\nLe programme reste actif dans la zone de notification, près de l'horloge.\n\nActiver ?", "Planification",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            plan.Enabled = true;
        }
        else plan.Enabled = false;
        // Runs after either switch direction, but never after the early returns above.
        PlanChanged();
    }

    // pastille arrondie, pleine de la couleur d'accent quand elle est choisie
    private static void Chip(Graphics g, Rectangle r, string text, bool selected, Font f)
    {
        // A radius of half the height gives a capsule shape; selected chips fill and outline in
        // the accent colour and draw their text in OnAccent.
        using (GraphicsPath p = Theme.Round(r, r.Height / 2f))
        using (SolidBrush b = new SolidBrush(selected ? Theme.Accent : Theme.Track))
        using (Pen pen = new Pen(selected ? Theme.Accent : Theme.Border))
        { g.FillPath(b, p); g.DrawPath(pen, p); }
        Str(g, text, f, selected ? Theme.OnAccent : Theme.Text, r, StringAlignment.Center, StringAlignment.Center);
    }
}
