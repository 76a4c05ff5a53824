using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

/// <summary>Une ligne de la liste des dossiers : un dossier de cache, ou logs / crashes vidés sans leur dossier.</summary>
internal sealed class RowItem
{
    public string Path, Name, Desc;
    public long Size;
    public bool SizeKnown, Checked, ContentsOnly;
}

/// <summary>Un serveur favori (des propriétés, pour le JSON des réglages).</summary>
internal sealed class Fav
{
    public string Name { get; set; }
    public string Addr { get; set; }
}

/// <summary>Statut d'un serveur : State reste null tant qu'il n'a pas été interrogé.</summary>
internal sealed class SrvStatus
{
    public string State;
    public int Clients, Max;
}

/// <summary>Une ligne du diagnostic ; Big pour la carte du dernier plantage.</summary>
internal sealed class DiagItem
{
    public string Title, Value, Advice, Cause, Technical, Fix;
    public int Level;
    public bool Big;
}

/// <summary>Ce que le dernier diagnostic a constaté, pour choisir les corrections.</summary>
internal sealed class DiagFacts
{
    public bool DataFound;
    public double CacheGb, CrashAgeDays;
    public int CacheLevel, DiskLevel;
    public List<string> Overlays, ModFiles;
    public CrashReport LastCrash;
    public List<CrashReport> Reports;
    public string LastCause, Channel, IniPath, GamePath;
}

/// <summary>Une correction proposée : Run rend une ligne de compte rendu.</summary>
internal sealed class FixAction
{
    public string Title, Detail;
    public bool Default;
    public Func<string> Run;
}

/// <summary>Résultat de l'analyse d'un rapport de plantage.</summary>
internal sealed class CrashReport
{
    public string Cause, Technical, Fix, FaultModule;
    public bool ThirdParty;
    public uint Code;
}

/// <summary>Une annonce du site ; riche quand elle a une image ou un bouton.</summary>
internal sealed class Announcement
{
    public string Id, Text, TextEn, Level, Link, Button, ButtonEn, Server;
    public Image Pic;
    public bool HasButton { get { return Server != null || !string.IsNullOrEmpty(Button); } }
    public bool Rich { get { return Pic != null || HasButton; } }
}

/// <summary>Une entrée de l'historique des vidages.</summary>
internal sealed class HistoryEntry
{
    public DateTime When;
    public string Source;
    public long Bytes;
}

/// <summary>
/// Planification : Rec 0 une fois, 1 tous les Every jours, 2 les jours de Days (bit 0 = lundi),
/// 3 chaque mois le jour de StartDate. Done est le moment jusqu'auquel les échéances sont faites :
/// l'activation, puis chaque vidage planifié.
/// </summary>
internal sealed class Plan
{
    public bool Enabled;
    public DateTime StartDate = DateTime.Today;
    public int Hour = 3, Minute, Rec, Every = 1, Days = 1 << (((int)DateTime.Today.DayOfWeek + 6) % 7);
    public DateTime Done;

    public bool Matches(DateTime day)
    {
        DateTime start = StartDate.Date;
        if (day.Date < start) return false;
        switch (Rec)
        {
            case 0: return day.Date == start;
            case 1: return (day.Date - start).Days % Math.Max(1, Every) == 0;
            case 2: return (Days & (1 << (((int)day.DayOfWeek + 6) % 7))) != 0;
            default: return day.Day == start.Day;
        }
    }

    /// <summary>
    /// La première échéance après Done (une échéance manquée comprise), ou après maintenant quand
    /// le plan n'a encore jamais été activé ; null quand il n'y en a plus.
    /// </summary>
    public DateTime? Next()
    {
        if (!Enabled) return null;
        DateTime after = Done == DateTime.MinValue ? DateTime.Now : Done;
        DateTime day = after.Date > StartDate.Date ? after.Date : StartDate.Date;
        for (int i = 0; i < 800; i++, day = day.AddDays(1))
        {
            DateTime slot = day.AddHours(Hour).AddMinutes(Minute);
            if (slot > after && Matches(day)) return slot;
        }
        return null;
    }
}

internal sealed class Flake
{
    public float X0, Y, Speed, Phase, R;
    public int Amp, A;
    public Color C;
}

internal sealed class Bt
{
    public float X, Y, BaseY, Vx, Phase, S;
}

internal sealed class Spark
{
    public float X, Y, Vx, Vy;
    public int Life;
    public Color C;
}

/// <summary>MEMORYSTATUSEX, pour GlobalMemoryStatusEx.</summary>
[StructLayout(LayoutKind.Sequential)]
internal sealed class MemStat
{
    public uint dwLength, dwMemoryLoad;
    public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    public MemStat() { dwLength = (uint)Marshal.SizeOf(typeof(MemStat)); }
}

internal static class Native
{
    /// <summary>Noms des processus en cours, en minuscules.</summary>
    public static HashSet<string> ProcessNames()
    {
        HashSet<string> names = new HashSet<string>();
        foreach (Process p in Process.GetProcesses())
        {
            try { names.Add(p.ProcessName.ToLowerInvariant()); } catch { }
            p.Dispose();
        }
        return names;
    }
}
