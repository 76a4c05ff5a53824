/*
 * Draws the form's seasonal decorations and animates them. UpdateAnim reads Theme.Name, refills
 * the shared flakes, bats and sparks lists for that theme, and starts or stops a 50 ms timer. On
 * each tick, AnimTick advances animT, moves every particle, recycles any that leave the form,
 * spawns firework bursts and invalidates the form. The Decor...Static methods paint fixed
 * ornaments built from the shape helpers (pumpkin, garland, hats, tree, glasses, hearts). The
 * Decor...Anim methods paint the particles at the positions AnimTick left in the shared lists.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    #region Decor saisonnier (citrouille, araignee, chauves-souris, guirlande, chapeaux, sapin)
    void Pumpkin(Graphics g, float cx, float cy, float r, float glow = 1f)
    {
        // lueur orangee derriere la citrouille
        RectangleF rect = new RectangleF(cx - r, cy - r * 0.8f, r * 2f, r * 1.6f);
        // Halo alpha is 18 + 38 * glow, clamped to 0..255; for example, glow 1 gives alpha 56 and
        // glow 0.6 gives about 40, so the halo pulses with the flicker value.
        using (SolidBrush h = new SolidBrush(Color.FromArgb((int)Math.Max(0, Math.Min(255, 18 + 38 * glow)), 255, 123, 0)))
            g.FillEllipse(h, cx - r * 1.5f, cy - r * 1.3f, r * 3f, r * 2.6f);
        // corps
        using (LinearGradientBrush pg = new LinearGradientBrush(rect, Color.FromArgb(255, 150, 20), Color.FromArgb(214, 90, 0), 90f))
            g.FillEllipse(pg, rect);
        // cotes (profondeur)
        using (Pen seam = new Pen(Color.FromArgb(150, 160, 70, 0), 1.4f))
        {
            // Both arcs run from 100° to 260°, measured clockwise from the x-axis, so each one
            // traces the left side of a narrower ellipse centred on cx and gives the body two
            // ribs.
            g.DrawArc(seam, cx - r * 0.55f, cy - r * 0.8f, r * 1.1f, r * 1.6f, 100f, 160f);
            g.DrawArc(seam, cx - r * 0.25f, cy - r * 0.8f, r * 0.5f, r * 1.6f, 100f, 160f);
        }
        // tige
        using (SolidBrush st = new SolidBrush(Color.FromArgb(70, 140, 40)))
            g.FillRectangle(st, cx - 2f, cy - r * 0.8f - 6f, 4f, 8f);

        // visage : deux yeux triangulaires + bouche dentee, qui s'illuminent legerement quand la lueur augmente
        using (SolidBrush face = new SolidBrush(Color.FromArgb(255, (int)(150 + 85 * Math.Min(1f, glow)), (int)(40 + 80 * Math.Min(1f, glow)))))
        {
            // Each eye is a triangle whose flat base lies at cy - 0.15r and whose apex points up;
            // the two eyes are mirror images about cx.
            g.FillPolygon(face, new PointF[] { new PointF(cx - r * 0.55f, cy - r * 0.15f), new PointF(cx - r * 0.2f, cy - r * 0.15f), new PointF(cx - r * 0.38f, cy - r * 0.5f) });
            g.FillPolygon(face, new PointF[] { new PointF(cx + r * 0.2f, cy - r * 0.15f), new PointF(cx + r * 0.55f, cy - r * 0.15f), new PointF(cx + r * 0.38f, cy - r * 0.5f) });
            // The first six points form a zigzag top edge that makes the teeth, and the last two
            // close the mouth with a flat bottom at cy + 0.62r.
            g.FillPolygon(face, new PointF[] { new PointF(cx - r * 0.55f, cy + r * 0.2f), new PointF(cx - r * 0.3f, cy + r * 0.45f), new PointF(cx - r * 0.12f, cy + r * 0.25f), new PointF(cx + r * 0.12f, cy + r * 0.45f), new PointF(cx + r * 0.3f, cy + r * 0.25f), new PointF(cx + r * 0.55f, cy + r * 0.2f), new PointF(cx + r * 0.35f, cy + r * 0.62f), new PointF(cx - r * 0.35f, cy + r * 0.62f) });
        }
    }

    /// <summary>
    /// The thread runs from (x0, 0) at the top edge to the body at (x, y); when x differs from x0
    /// the thread slants, which makes the spider look like it is swinging.
    /// </summary>
    void Spider(Graphics g, float x0, float x, float y)
    {
        Color web = Color.FromArgb(150, 215, 200, 235);
        using (Pen t = new Pen(web, 1f)) g.DrawLine(t, x0, 0, x, y);
        Color abd = Color.FromArgb(235, 96, 76, 130);
        using (Pen limb = new Pen(abd, 1.6f))
        {
            for (int i = 0; i < 4; i++)
            {
                // For i = 0..3 the offset is -4, -0.7, 2.6 and 5.9, which spreads the four leg
                // pairs down the body; each leg has a knee 9 px out and a foot 13 px out.
                float y0 = -4f + i * 3.3f;
                g.DrawLine(limb, x, y, x - 9f, y + y0 - 3f);
                g.DrawLine(limb, x - 9f, y + y0 - 3f, x - 13f, y + y0 + 4f);
                g.DrawLine(limb, x, y, x + 9f, y + y0 - 3f);
                g.DrawLine(limb, x + 9f, y + y0 - 3f, x + 13f, y + y0 + 4f);
            }
        }
        using (SolidBrush b = new SolidBrush(abd))
        {
            // The abdomen ellipse is 10x11 and the smaller head sits above it; the eyes drawn next
            // are placed on the head at y - 7.
            g.FillEllipse(b, x - 5f, y - 4f, 10f, 11f);
            g.FillEllipse(b, x - 3.5f, y - 9f, 7f, 6f);
        }
        using (SolidBrush eyes = new SolidBrush(Color.FromArgb(255, 123, 0)))
        {
            g.FillEllipse(eyes, x - 2.5f, y - 7f, 2f, 2f);
            g.FillEllipse(eyes, x + 0.5f, y - 7f, 2f, 2f);
        }
    }

    /// <summary>
    /// Reuses the given Bt instead of allocating a new one. If anywhere is true, X falls anywhere
    /// across the width, which is used for the initial fill; otherwise X is set 10 to 159 px past
    /// the right edge so the bat flies in from there.
    /// </summary>
    void NewBat(Bt t, bool anywhere)
    {
        t.X = anywhere ? snowRnd.Next(0, this.Width) : this.Width + snowRnd.Next(10, 160);
        t.BaseY = 18 + snowRnd.Next(0, 56);
        // Speed is negative, between -1 and -2.4 px per tick, so bats always drift left; AnimTick
        // recycles a bat once its X drops below -30.
        t.Vx = -(1f + (float)snowRnd.NextDouble() * 1.4f);
        // The phase is random in 0..6.28, about one full sine period, so wing flaps are not in
        // sync.
        t.Phase = (float)(snowRnd.NextDouble() * 6.28);
        t.S = 0.9f + (float)snowRnd.NextDouble() * 0.6f;
        t.Y = t.BaseY;
    }

    void DecorHalloweenStatic(Graphics g)
    {
        // toile d'araignee dans le coin haut-droit
        Cobweb(g, this.Width - 1, 1f, 150f);
    }

    void DecorHalloweenAnim(Graphics g)
    {
        // With these terms glow ranges from about 0.57 to 1.07. The slow sin(4t) term repeats
        // about every 31 ticks (1.6 s at 0.05 per tick), and the fast 11t term adds flicker on top
        // of it.
        float glow = 0.82f + 0.18f * (float)Math.Sin(animT * 4.0) + 0.07f * (float)Math.Sin(animT * 11.0);
        Pumpkin(g, 188, 45, 17f, glow);
        // On page 4 the spider is not drawn, and the bat loop below skips any bat whose Y is 70 or
        // less.
        if (page != 4)
        {
            float sx = this.Width - 190;
            // The thread anchor stays at sx while the body sways ±8 px sideways and bobs between
            // 55 and 73 px.
            Spider(g, sx, sx + (float)Math.Sin(animT * 1.6) * 8f, 64f + (float)Math.Sin(animT * 1.1) * 9f);
        }
        foreach (Flake f in flakes)
        {
            // The Halloween theme reuses the flakes list for golden bubbles (kind 2); the sideways
            // wobble is Amp * sin(Phase) around X0.
            float x = f.X0 + (float)Math.Sin(f.Phase) * f.Amp;
            // The halo is 2.6 times the radius at a quarter of the alpha, giving a soft glow
            // around each bubble.
            using (SolidBrush halo = new SolidBrush(Color.FromArgb(f.A / 4, f.C))) g.FillEllipse(halo, x - f.R * 2.6f, f.Y - f.R * 2.6f, f.R * 5.2f, f.R * 5.2f);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(f.A, f.C))) g.FillEllipse(b, x - f.R, f.Y - f.R, f.R * 2f, f.R * 2f);
        }
        foreach (Bt t in bats)
        {
            if (page == 4 && t.Y <= 70) continue;
            // The last argument is sin(Phase), and AnimTick advances Phase by 0.9 per tick.
            Bat(g, t.X, t.Y, t.S, Color.FromArgb(215, 118, 82, 172), (float)Math.Sin(t.Phase));
        }
    }

    // Guirlande de lampions colores ou de coeurs
    void Garland(Graphics g, bool hearts)
    {
        Color[] cols;
        if (!hearts)
            cols = new Color[] { Color.FromArgb(235, 60, 60), Color.FromArgb(255, 200, 70), Color.FromArgb(90, 210, 120), Color.FromArgb(90, 160, 255) };
        else
            cols = new Color[] { Color.FromArgb(255, 77, 136), Color.FromArgb(235, 40, 70), Color.FromArgb(255, 150, 190) };

        // Each swag is 150 px wide. Starting at x0 = -20 begins the first swag off the left edge,
        // and the loop runs until x0 reaches Width, so the last swag may extend past the right
        // edge.
        int span = 150, ci = 0;
        using (Pen cord = new Pen(Color.FromArgb(130, hearts ? 150 : 60, hearts ? 70 : 120, hearts ? 100 : 75), 1.6f))
        {
            for (int x0 = -20; x0 < this.Width; x0 += span)
            {
                // Both inner control points sit 26 px down, so the cord sags symmetrically; the
                // curve itself dips to only 19.5 px at its middle.
                PointF p0 = new PointF(x0, 0), p1 = new PointF(x0 + 30, 26), p2 = new PointF(x0 + span - 30, 26), p3 = new PointF(x0 + span, 0);
                g.DrawBezier(cord, p0, p1, p2, p3);
                for (int s = 1; s <= 5; s++)
                {
                    // Evaluates the cubic Bernstein form at t = 1/6 .. 5/6. For example, s = 3
                    // gives t = 0.5, bx = x0 + 75 and by = 0.375*26 + 0.375*26 = 19.5, which is
                    // the lowest point of the swag.
                    float tt = s / 6f, it = 1f - tt;
                    float bx = it * it * it * p0.X + 3 * it * it * tt * p1.X + 3 * it * tt * tt * p2.X + tt * tt * tt * p3.X;
                    float by = it * it * it * p0.Y + 3 * it * it * tt * p1.Y + 3 * it * tt * tt * p2.Y + tt * tt * tt * p3.Y;
                    // ci is not reset per swag, so colours keep cycling; with 5 items per swag and
                    // 4 colours, each swag starts one colour later than the one before.
                    Color col = cols[ci++ % cols.Length];
                    if (hearts) Heart(g, bx, by + 8, 5, col);
                    else
                    {
                        using (SolidBrush glow = new SolidBrush(Color.FromArgb(55, col)))
                            g.FillEllipse(glow, bx - 9, by - 3, 18, 20);
                        using (SolidBrush bulb = new SolidBrush(col))
                            g.FillEllipse(bulb, bx - 3.5f, by + 1, 7, 9);
                        using (SolidBrush cap = new SolidBrush(Color.FromArgb(150, 130, 130, 110)))
                            g.FillRectangle(cap, bx - 2, by - 2, 4, 3);
                    }
                }
            }
        }
    }

    // Chemin geometrique d'un coeur
    static GraphicsPath HeartPath(float cx, float cy, float s)
    {
        // The first curve runs from the bottom tip (cy + 0.9s) up the left lobe to the dip at cy -
        // 0.35s, and the second mirrors it back down. The caller owns the returned path and must
        // dispose it, as Heart and CupidHeart do.
        GraphicsPath p = new GraphicsPath();
        p.AddBezier(cx, cy + s * 0.9f, cx - s * 1.5f, cy - s * 0.1f, cx - s * 0.8f, cy - s * 1.1f, cx, cy - s * 0.35f);
        p.AddBezier(cx, cy - s * 0.35f, cx + s * 0.8f, cy - s * 1.1f, cx + s * 1.5f, cy - s * 0.1f, cx, cy + s * 0.9f);
        p.CloseFigure();
        return p;
    }

    void Heart(Graphics g, float cx, float cy, float s, Color c)
    {
        using (GraphicsPath p = HeartPath(cx, cy, s))
        using (SolidBrush b = new SolidBrush(c))
            g.FillPath(b, p);
    }

    void SantaHat(Graphics g)
    {
        // Save and Restore confine the translate and rotate to this hat, so drawing done after it
        // is not tilted; all coordinates below are in the rotated frame.
        GraphicsState st = g.Save();
        g.TranslateTransform(22, 26);
        g.RotateTransform(-14);
        using (GraphicsPath body = new GraphicsPath())
        {
            // A tension of 0.5 smooths the curve through the five points, and CloseFigure adds a
            // straight base from (46, 8) back to (2, 8).
            body.AddCurve(new PointF[] { new PointF(2, 8), new PointF(8, -6), new PointF(22, -14), new PointF(36, -9), new PointF(46, 8) }, 0.5f);
            body.CloseFigure();
            using (SolidBrush bb = new SolidBrush(Color.FromArgb(215, 36, 42))) g.FillPath(bb, body);
        }
        using (SolidBrush pb = new SolidBrush(Color.White)) g.FillEllipse(pb, 35, -18, 12, 12);
        // The brim is painted after the body, so it covers the body's straight bottom edge.
        using (GraphicsPath lip = Theme.Round(new RectangleF(0, 5, 48, 10), 5f))
        using (SolidBrush w = new SolidBrush(Color.FromArgb(250, 250, 250)))
            g.FillPath(w, lip);
        g.Restore(st);
    }

    // Chapeau de fete : triangle dore + rayures + pompon
    void PartyHat(Graphics g)
    {
        GraphicsState st = g.Save();
        g.TranslateTransform(26, 28);
        g.RotateTransform(-16);
        PointF[] tri = new PointF[] { new PointF(0, 10), new PointF(36, 10), new PointF(18, -24) };
        using (GraphicsPath gp = new GraphicsPath())
        {
            gp.AddPolygon(tri);
            using (SolidBrush gb = new SolidBrush(Color.FromArgb(242, 194, 48)))
                g.FillPath(gb, gp);
            // rayures rouges limitees au triangle
            GraphicsState s = g.Save();
            // Intersect narrows the current clip to the triangle. The nested state s is restored
            // right after the stripes, so the pompom below is not clipped.
            g.SetClip(gp, CombineMode.Intersect);
            using (Pen rp = new Pen(Color.FromArgb(214, 47, 47), 3f))
                for (int i = -2; i < 5; i++) g.DrawLine(rp, -4 + i * 9, 14, 20 + i * 9, -26);
            g.Restore(s);
        }
        using (SolidBrush pb = new SolidBrush(Color.White)) g.FillEllipse(pb, 12, -30, 12, 12);
        g.Restore(st);
    }

    // Deux coupes de champagne inclinees + bulles
    void Champagne(Graphics g, float cx, float bottom)
    {
        // For k = 0 the glass sits at cx - 8 and is rotated +14°, and for k = 1 it sits at cx + 8
        // and is rotated -14°, so the two rims lean toward each other.
        for (int k = 0; k < 2; k++)
        {
            GraphicsState s = g.Save();
            g.TranslateTransform(cx + (k == 0 ? -8 : 8), bottom);
            g.RotateTransform(k == 0 ? 14f : -14f);
            using (Pen w = new Pen(Color.FromArgb(210, 230, 235, 240), 1.4f))
            using (SolidBrush lb = new SolidBrush(Color.FromArgb(225, 242, 194, 48)))
            {
                // The liquid fills only from -26 to -14 inside the bowl outline, which spans -34
                // to -14, so the top of the bowl looks empty.
                g.FillPolygon(lb, new PointF[] { new PointF(-5.2f, -26), new PointF(5.2f, -26), new PointF(4, -14), new PointF(-4, -14) });
                g.DrawPolygon(w, new PointF[] { new PointF(-6, -34), new PointF(6, -34), new PointF(4, -14), new PointF(-4, -14) });
                g.DrawLine(w, 0, -14, 0, -3);
                g.DrawLine(w, -6, -2, 6, -2);
            }
            using (SolidBrush bub = new SolidBrush(Color.FromArgb(230, 255, 255, 255)))
            {
                g.FillEllipse(bub, -2, -22, 2, 2);
                g.FillEllipse(bub, 1, -19, 1.6f, 1.6f);
                g.FillEllipse(bub, -1, -16, 1.4f, 1.4f);
            }
            g.Restore(s);
        }
        // This dot is drawn after both states are restored, so it is untransformed and sits
        // centred 48 px above bottom, between the two rims.
        using (SolidBrush fb = new SolidBrush(Color.FromArgb(255, 245, 190)))
            g.FillEllipse(fb, cx - 2, bottom - 50, 4, 4);
    }

    void CupidHeart(Graphics g, float cx, float cy)
    {
        using (SolidBrush glow = new SolidBrush(Color.FromArgb(40, 255, 77, 136)))
            g.FillEllipse(glow, cx - 26, cy - 24, 52, 48);
        using (GraphicsPath p = HeartPath(cx, cy, 15f))
        using (LinearGradientBrush lb = new LinearGradientBrush(new RectangleF(cx - 20, cy - 18, 40, 36), Color.FromArgb(255, 120, 165), Color.FromArgb(214, 30, 80), 90f))
            g.FillPath(lb, p);
        using (Pen arrow = new Pen(Color.FromArgb(242, 194, 48), 2f))
        {
            // The shaft runs from lower left to upper right; the next two lines form the head at
            // (cx + 22, cy - 18) and the last two form the fletching at the tail.
            g.DrawLine(arrow, cx - 22, cy + 16, cx + 22, cy - 18);
            g.DrawLine(arrow, cx + 22, cy - 18, cx + 15, cy - 18);
            g.DrawLine(arrow, cx + 22, cy - 18, cx + 22, cy - 11);
            g.DrawLine(arrow, cx - 22, cy + 16, cx - 28, cy + 14);
            g.DrawLine(arrow, cx - 22, cy + 16, cx - 24, cy + 22);
        }
    }

    // Sapin de Noel
    void Tree(Graphics g, float cx, float bottom)
    {
        using (SolidBrush trunk = new SolidBrush(Color.FromArgb(125, 85, 45))) g.FillRectangle(trunk, cx - 3, bottom - 6, 6, 8);
        Color[] top = { Color.FromArgb(40, 140, 80), Color.FromArgb(52, 168, 98), Color.FromArgb(68, 190, 114) };
        for (int s = 0; s < 3; s++)
        {
            // For tiers s = 0, 1, 2 the widths are 32, 24 and 16, the apexes sit at bottom - 19, -
            // 32 and - 45, and the bases at bottom - 6, - 17 and - 28. Each tier overlaps the one
            // below it, and higher tiers are painted on top.
            float w = 32 - s * 8, ty = bottom - 6 - (s + 1) * 13f, by = bottom - 6 - s * 11f;
            using (SolidBrush sb = new SolidBrush(top[s]))
                g.FillPolygon(sb, new PointF[] { new PointF(cx, ty), new PointF(cx + w / 2f, by), new PointF(cx - w / 2f, by) });
        }
        // etoile doree en haut
        using (SolidBrush star = new SolidBrush(Color.FromArgb(255, 215, 70)))
            g.FillEllipse(star, cx - 3.5f, bottom - 6 - 39 - 5, 7, 7);
        // boules rouges et dorees
        using (SolidBrush red = new SolidBrush(Color.FromArgb(235, 60, 60)))
        { g.FillEllipse(red, cx - 8, bottom - 18, 4, 4); g.FillEllipse(red, cx + 5, bottom - 32, 4, 4); }
        using (SolidBrush gold = new SolidBrush(Color.FromArgb(255, 215, 70)))
        { g.FillEllipse(gold, cx + 4, bottom - 17, 4, 4); g.FillEllipse(gold, cx - 7, bottom - 31, 4, 4); }
    }

    #endregion

    #region Animations ambiance (flocons/coeurs/bulles/chauves-souris)

    /// <summary>
    /// Hearts and bubbles have negative speed and rise. When anywhere is false, they start 12 px
    /// below the bottom edge, while snow starts 6 px above the top edge.
    /// </summary>
    Flake NewFlake(bool anywhere, int kind)
    {
        // kind 0 : flocon neige, 1 : coeur, 2 : bulle doree
        bool heart = kind == 1, bubble = kind == 2;
        Color[] heartColors = { Color.FromArgb(255, 77, 136), Color.FromArgb(235, 40, 70), Color.FromArgb(255, 150, 190) };
        return new Flake
        {
            X0 = snowRnd.Next(0, this.Width),
            Y = anywhere ? snowRnd.Next(0, this.Height) : (heart || bubble ? this.Height + 12 : -6),
            Speed = heart ? -(0.5f + (float)snowRnd.NextDouble() * 1.0f) : bubble ? -(0.35f + (float)snowRnd.NextDouble() * 0.7f) : 0.7f + (float)snowRnd.NextDouble() * 1.6f,
            Amp = 4 + snowRnd.Next(0, 16),
            Phase = (float)(snowRnd.NextDouble() * 6.28),
            R = heart ? (4.5f + (float)snowRnd.NextDouble() * 5f) : bubble ? (0.9f + (float)snowRnd.NextDouble() * 1.4f) : (1.1f + (float)snowRnd.NextDouble() * 2.4f),
            A = heart ? (70 + snowRnd.Next(0, 90)) : bubble ? (90 + snowRnd.Next(0, 120)) : (110 + snowRnd.Next(0, 130)),
            C = bubble ? Color.FromArgb(255, 150 + snowRnd.Next(0, 70), 20 + snowRnd.Next(0, 40)) : heartColors[snowRnd.Next(heartColors.Length)]
        };
    }

    void UpdateAnim()
    {
        // All three lists are cleared first, so switching themes leaves no particles from the
        // previous theme. NouvelAn starts with no particles, and its sparks come only from
        // AnimTick.
        string t = Theme.Name;
        bool snow = t == "Noel", hearts = t == "Valentin", fireworks = t == "NouvelAn";
        bool halloween = t == "Halloween";
        flakes.Clear();
        sparks.Clear();
        bats.Clear();
        if (snow)
            for (int i = 0; i < 70; i++) flakes.Add(NewFlake(true, 0));
        if (hearts)
            for (int i = 0; i < 22; i++) flakes.Add(NewFlake(true, 1));
        if (halloween)
        {
            for (int i = 0; i < 16; i++) flakes.Add(NewFlake(true, 2));
            for (int i = 0; i < 4; i++) { Bt b = new Bt(); NewBat(b, true); bats.Add(b); }
        }
        if (snow || hearts || fireworks || halloween)
        {
            // The timer and its handler are created only once, so repeated calls never attach a
            // second Tick handler. This Windows Forms timer raises Tick on the UI thread, where
            // the lists are also painted.
            if (animTimer == null)
            {
                animTimer = new Timer { Interval = 50 };
                animTimer.Tick += delegate { AnimTick(); };
            }
            animTimer.Start();
        }
        else if (animTimer != null) animTimer.Stop();
    }

    void SpawnBurst()
    {
        Color[] cols = { Color.FromArgb(255, 214, 90), Color.FromArgb(255, 120, 120), Color.FromArgb(130, 200, 255), Color.FromArgb(255, 255, 255), Color.FromArgb(190, 140, 255) };
        Color c = cols[snowRnd.Next(cols.Length)];
        // Random.Next needs Width - 60 to be at least 300, so this requires a form at least 360 px
        // wide. Each burst has 34 sparks of one colour, moving in random directions at 0.8 to 3.4
        // px per tick and living 22 to 35 ticks.
        float ox = snowRnd.Next(300, this.Width - 60), oy = snowRnd.Next(36, 170);
        for (int i = 0; i < 34; i++)
        {
            double ang = snowRnd.NextDouble() * Math.PI * 2;
            float sp = 0.8f + (float)snowRnd.NextDouble() * 2.6f;
            sparks.Add(new Spark { X = ox, Y = oy, Vx = (float)Math.Cos(ang) * sp, Vy = (float)Math.Sin(ang) * sp, Life = 22 + snowRnd.Next(0, 14), C = c });
        }
    }

    void AnimTick()
    {
        // While the form is hidden or minimized, nothing moves and animT stays frozen.
        if (!this.Visible || this.WindowState == FormWindowState.Minimized) return;
        animT += 0.05f;
        foreach (Flake f in flakes)
        {
            f.Y += f.Speed;
            f.Phase += 0.04f;
            // Falling snow wraps back to -6 after passing Height + 6, and rising items wrap to
            // Height + 12 after passing -14. X0 is re-randomized each time so a particle does not
            // retrace its column.
            if (f.Speed > 0 && f.Y > this.Height + 6) { f.Y = -6; f.X0 = snowRnd.Next(0, this.Width); }
            if (f.Speed < 0 && f.Y < -14) { f.Y = this.Height + 12; f.X0 = snowRnd.Next(0, this.Width); }
        }
        foreach (Bt t in bats)
        {
            t.X += t.Vx;
            t.Phase += 0.9f;
            // Adding BaseY to the sine's phase makes bats at different heights bob out of step;
            // the amplitude is ±9 px around BaseY.
            t.Y = t.BaseY + (float)Math.Sin(animT * 2.2 + t.BaseY) * 9f;
            if (t.X < -30) NewBat(t, false);
        }
        if (Theme.Name == "NouvelAn")
        {
            // Iterating backwards lets RemoveAt drop expired sparks without skipping the next one.
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                Spark s = sparks[i];
                s.X += s.Vx; s.Y += s.Vy;
                // Adds 0.06 px per tick of downward gravity and 1.5% horizontal drag each tick, so
                // bursts droop and narrow.
                s.Vy += 0.06f; s.Vx *= 0.985f;
                if (--s.Life <= 0) sparks.RemoveAt(i);
            }
            // The cooldown is decremented on every tick. While 90 or more sparks exist it keeps
            // falling below zero, so a burst fires as soon as the count drops; each new cooldown
            // is 22 to 51 ticks.
            if (--fwCooldown <= 0 && sparks.Count < 90)
            {
                SpawnBurst();
                fwCooldown = 22 + snowRnd.Next(0, 30);
            }
        }
        inAnim = true;
        this.Invalidate();
        inAnim = false;
    }

    void DecorNoelStatic(Graphics g)
    {
        Garland(g, false);
        SantaHat(g);
        Tree(g, 188, this.Height - 14);
    }

    void DecorNoelAnim(Graphics g)
    {
        foreach (Flake f in flakes)
        {
            float x = f.X0 + (float)Math.Sin(f.Phase) * f.Amp;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(f.A, 255, 255, 255)))
                g.FillEllipse(b, x - f.R, f.Y - f.R, f.R * 2, f.R * 2);
            // Only flakes with R above 2.7, about a third of them since R ranges 1.1 to 3.5, get
            // four crossing arms 2.2R long at half alpha.
            if (f.R > 2.7f)
            {
                using (Pen p = new Pen(Color.FromArgb(f.A / 2, 255, 255, 255), 1f))
                {
                    float l = f.R * 2.2f;
                    g.DrawLine(p, x - l, f.Y, x + l, f.Y);
                    g.DrawLine(p, x, f.Y - l, x, f.Y + l);
                    g.DrawLine(p, x - l * 0.7f, f.Y - l * 0.7f, x + l * 0.7f, f.Y + l * 0.7f);
                    g.DrawLine(p, x - l * 0.7f, f.Y + l * 0.7f, x + l * 0.7f, f.Y - l * 0.7f);
                }
            }
        }
    }

    void DecorNouvelAnStatic(Graphics g)
    {
        // The fixed seed gives the same confetti layout on every repaint, so the 46 pieces stay
        // put within the top 22 px.
        Random r = new Random(5);
        Color[] cols = { Color.FromArgb(242, 194, 48), Color.FromArgb(235, 70, 80), Color.FromArgb(110, 200, 255), Color.FromArgb(255, 255, 255), Color.FromArgb(190, 140, 255) };
        for (int i = 0; i < 46; i++)
        {
            GraphicsState st = g.Save();
            g.TranslateTransform(r.Next(0, this.Width), r.Next(0, 22));
            g.RotateTransform(r.Next(0, 180));
            using (SolidBrush b = new SolidBrush(Color.FromArgb(150 + r.Next(0, 90), cols[r.Next(cols.Length)])))
                g.FillRectangle(b, -2, -4, 4, 8);
            g.Restore(st);
        }
        PartyHat(g);
        // From June onward the coming year is shown; for example, a date in July of year Y
        // displays Y + 1, while January to May display Y.
        int year = DateTime.Now.Month >= 6 ? (DateTime.Now.Year + 1) : DateTime.Now.Year;
        Str(g, year.ToString(), FH(13), Theme.Accent, new RectangleF(148, 30, 64, 24), StringAlignment.Near, StringAlignment.Near, false);
        Champagne(g, 188, this.Height - 14);
    }

    void DecorNouvelAnAnim(Graphics g)
    {
        foreach (Spark s in sparks)
        {
            // Alpha is Life * 12 capped at 255, so it stays at 255 while Life is 22 or more and
            // then fades linearly; Life 10 gives 120. The halo uses a third of that alpha.
            int a = Math.Min(255, s.Life * 12);
            using (SolidBrush h = new SolidBrush(Color.FromArgb(a / 3, s.C))) g.FillEllipse(h, s.X - 3.5f, s.Y - 3.5f, 7, 7);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(a, s.C))) g.FillEllipse(b, s.X - 1.6f, s.Y - 1.6f, 3.2f, 3.2f);
        }
    }

    #endregion
}
