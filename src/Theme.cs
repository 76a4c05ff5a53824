/*
 * Holds the colour sets and the drawing helpers. Skin.All lists the base set and then the seasonal
 * sets, and Theme.Apply copies one set into static fields that drawing code reads. The static
 * constructor applies the base set before any use. Mix blends two colours, Round builds
 * rounded-rectangle paths, H and B create fonts, and Fmt turns a byte count into text with the
 * chosen language's units.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

/// <summary>Un jeu de couleurs ; le nom choisit le décor saisonnier.</summary>
internal sealed class Skin
{
    /// <summary>
    /// Apply copies Name into Theme.Name. SeasonIndex returns a position in All, so the order of
    /// All must match its numbers.
    /// </summary>
    public string Name;
    public Color Bg, Card, Border, Text, Muted, Accent, OnAccent, Green, Warn, Bad, Track, ProtFill;

    static Skin Make(string name, int bg, int card, int border, int text, int muted, int accent, int onAccent, int green, int warn, int bad, int track, int prot)
    {
        // Color.FromArgb(int) on an 0xRRGGBB value leaves alpha at 0, so alpha is forced to 255 to
        // make every colour opaque.
        Func<int, Color> c = v => Color.FromArgb(255, Color.FromArgb(v));
        return new Skin { Name = name, Bg = c(bg), Card = c(card), Border = c(border), Text = c(text), Muted = c(muted), Accent = c(accent), OnAccent = c(onAccent), Green = c(green), Warn = c(warn), Bad = c(bad), Track = c(track), ProtFill = c(prot) };
    }

    /// <summary>Le thème de base d'abord, puis les thèmes de saison.</summary>
    public static readonly Skin[] All =
    {
        Make("Defaut",    0x17171A, 0x222226, 0x34343A, 0xEDEDEF, 0x9A9AA3, 0xD8322F, 0xFFFFFF, 0x3DBE74, 0xE8A33A, 0xE5484D, 0x2E2E34, 0x1C2A22),
        Make("Halloween", 0x17121C, 0x231B2A, 0x3A2E45, 0xF1EAF6, 0xA597B2, 0xFF7B00, 0x1A1008, 0x5FD08A, 0xF2B33D, 0xFF5A5A, 0x30263A, 0x1B2A21),
        Make("Noel",      0x101A17, 0x1A2722, 0x2C4038, 0xEEF5F1, 0x93ABA1, 0xD83A3A, 0xFFFFFF, 0x49C27C, 0xE8B04A, 0xFF5C5C, 0x25352F, 0x163024),
        Make("NouvelAn",  0x12131C, 0x1D1F2C, 0x323548, 0xF2F2F7, 0x9EA1B8, 0xF2C230, 0x1A1605, 0x4CC985, 0xF0A040, 0xF25A5A, 0x2A2C3D, 0x192B24),
        Make("Valentin",  0xFFF4F7, 0xFFFFFF, 0xF2CAD6, 0x3A1F29, 0x8E6A77, 0xE83E74, 0xFFFFFF, 0x2E9E5E, 0xC9822A, 0xD8344A, 0xF6E0E7, 0xE6F5EC),
    };
}

internal static class Theme
{
    public static string Name;
    public static Color Bg, Card, Border, Text, Muted, Accent, OnAccent, Green, Warn, Bad, Track, ProtFill;
    /// <summary>Rayons : cartes, fenêtre, boutons.</summary>
    public const float CR = 10f, WR = 14f, BR = 8f;

    /// <summary>
    /// Applies the base set before the first read, so the fields are never left at their empty
    /// default colour.
    /// </summary>
    static Theme() { Apply(Skin.All[0]); }

    public static void Apply(Skin s)
    {
        Name = s.Name; Bg = s.Bg; Card = s.Card; Border = s.Border; Text = s.Text; Muted = s.Muted; Accent = s.Accent;
        OnAccent = s.OnAccent; Green = s.Green; Warn = s.Warn; Bad = s.Bad; Track = s.Track; ProtFill = s.ProtFill;
    }

    /// <summary>Mélange a vers b, t de 0 (a) à 1 (b).</summary>
    public static Color Mix(Color a, Color b, double t)
    {
        // t is not clamped, and a channel outside 0..255 makes FromArgb throw. Mix(black, white,
        // 0.5) gives 128 per channel, because Math.Round rounds 127.5 to the even 128.
        Func<int, int, int> m = (x, y) => (int)Math.Round(x + (y - x) * t);
        return Color.FromArgb(m(a.A, b.A), m(a.R, b.R), m(a.G, b.G), m(a.B, b.B));
    }

    public static GraphicsPath Round(RectangleF r, float rad)
    {
        GraphicsPath p = new GraphicsPath();
        // The corner diameter is capped by the shorter side: a 30 × 12 rectangle with radius 10
        // gets arcs 12 wide, making fully round ends. A zero-sized rectangle falls back to a plain
        // rectangle.
        float d = Math.Min(rad * 2f, Math.Min(r.Width, r.Height));
        if (d <= 0f) { p.AddRectangle(r); return p; }
        // The arcs run clockwise from the top left, and CloseFigure adds the last edge.
        p.AddArc(r.X, r.Y, d, d, 180f, 90f);
        p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        p.CloseFigure();
        return p;
    }

    public static void Smooth(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    }

    /// <summary>Police des titres.</summary>
    public static Font H(float size) { return new Font("Segoe UI Semibold", size, FontStyle.Bold); }
    /// <summary>Police du texte courant.</summary>
    public static Font B(float size) { return new Font("Segoe UI", size, FontStyle.Regular); }

    /// <summary>Taille lisible, dans les unités de la langue choisie.</summary>
    public static string Fmt(this long bytes)
    {
        // L.Fr picks French or English unit names, and the number is formatted with L.Culture, so
        // the decimal separator follows the language too.
        string[] units = L.Fr ? new[] { "o", "Ko", "Mo", "Go", "To" } : new[] { "B", "KB", "MB", "GB", "TB" };
        double v = Math.Max(0, bytes);
        int u = 0;
        // Divides by 1024 until the value is below 1024 or the largest unit is reached: 1536 gives
        // 1.5 KB, 1023 stays 1023 B with no decimals, and a negative count shows as 0.
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return v.ToString(u == 0 ? "0" : "0.0", L.Culture) + " " + units[u];
    }
}
