using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Lit les rapports de plantage (minidumps .dmp) : le code et l'adresse de l'exception, le module
/// où elle tombe, puis la cause probable, ce qu'il faut faire et si c'est un programme tiers.
/// </summary>
internal static class CrashAnalyzer
{
    /// <summary>ReShade est installé dans le dossier du jeu : ses DLL d'emprunt deviennent la cause.</summary>
    public static bool ReShade;

    const string Unknown = "Cause non identifiée";

    // Début du nom de module (minuscules), cause, que faire, tiers ("1") ou non.
    static readonly string[][] Modules =
    {
        new[] { "nvwgf2um|nvd3dum|nvoglv|nvldumd|nvgpucomp|nvapi|nvwarp", "Pilote graphique NVIDIA", "Mets à jour le pilote NVIDIA (installation propre), ou reviens à la version précédente si le plantage a commencé après une mise à jour.", "1" },
        new[] { "amdxx|atidxx|amdxc|atiumd|amdvlk|atio6axx|amdenc", "Pilote graphique AMD", "Mets à jour le pilote AMD Adrenalin, ou reviens à la version précédente si le plantage a commencé après une mise à jour.", "1" },
        new[] { "igd10|igd12|igdumd|igc64|igxelp|ig9icd|igdusc|igdgmm", "Pilote graphique Intel", "Mets à jour le pilote graphique Intel depuis le site d'Intel.", "1" },
        new[] { "gameoverlayrenderer", "Superposition Steam", "Désactive la superposition Steam pour RedM (Steam, Paramètres, En jeu).", "1" },
        new[] { "discordhook|discord_overlay", "Superposition Discord", "Désactive la superposition de Discord (Paramètres, Superposition de jeu).", "1" },
        new[] { "graphics-hook", "Capture de jeu OBS Studio", "Dans OBS Studio, remplace la capture de jeu par une capture d'écran, ou ferme OBS pendant que tu joues.", "1" },
        new[] { "rtsshooks", "Superposition RivaTuner (MSI Afterburner)", "Ferme RivaTuner et MSI Afterburner, ou ajoute RedM à leurs exceptions.", "1" },
        new[] { "owclient|overwolf", "Superposition Overwolf", "Ferme Overwolf ou désactive sa superposition pour RedM.", "1" },
        new[] { "reshade", "ReShade (mod graphique)", "Supprime ReShade du dossier du jeu, ou mets-le à jour.", "1" },
        new[] { "rdr2", "Le jeu lui-même (RDR2)", "Vérifie les fichiers du jeu dans son launcher, puis vide le cache de RedM.", "" },
        new[] { "redm|citizen|adhesive|gta-|rage-|vfs-|scripting-|conhost-", "Le client RedM", "Vide le cache de RedM ; si ça recommence, repasse RedM sur le canal stable.", "" },
    };

    // Les DLL que ReShade emprunte, à côté du jeu.
    static readonly string[] Proxies = { "dxgi.dll", "d3d9.dll", "d3d10.dll", "d3d11.dll", "d3d12.dll", "opengl32.dll", "dinput8.dll" };

    public static CrashReport Analyze(string dumpPath, string logsDir)
    {
        CrashReport r = new CrashReport { Cause = Unknown, Technical = "Rapport illisible.", Fix = "Vide le cache de RedM. Si ça recommence, copie le rapport de diagnostic dans le Discord du support." };
        try
        {
            using (BinaryReader rd = new BinaryReader(File.OpenRead(dumpPath)))
            {
                // En-tête MINIDUMP_HEADER : signature "MDMP", version, nombre de flux, position du répertoire.
                if (rd.ReadUInt32() != 0x504D444D) return r;
                rd.ReadUInt32();
                uint count = rd.ReadUInt32(), dir = rd.ReadUInt32();
                long exc = -1, mods = -1;
                for (uint i = 0; i < count; i++)
                {
                    rd.BaseStream.Position = dir + i * 12L;
                    uint type = rd.ReadUInt32(); rd.ReadUInt32(); uint rva = rd.ReadUInt32();
                    if (type == 6) exc = rva; else if (type == 4) mods = rva;
                }
                if (exc < 0) return r;
                // MINIDUMP_EXCEPTION_STREAM : fil (4), alignement (4), puis code, drapeaux, enregistrement lié, adresse.
                rd.BaseStream.Position = exc + 8;
                uint code = rd.ReadUInt32(); rd.ReadUInt32(); rd.ReadUInt64();
                ulong addr = rd.ReadUInt64();
                r.Code = code;
                string path = null; ulong offset = 0;
                if (mods >= 0)
                {
                    rd.BaseStream.Position = mods;
                    uint n = rd.ReadUInt32();
                    // MINIDUMP_MODULE fait 108 octets : base, taille, somme, date, puis la position du nom.
                    for (uint i = 0; i < n && path == null; i++)
                    {
                        rd.BaseStream.Position = mods + 4 + i * 108L;
                        ulong b = rd.ReadUInt64(); uint size = rd.ReadUInt32(); rd.ReadUInt32(); rd.ReadUInt32();
                        uint nameRva = rd.ReadUInt32();
                        if (addr < b || addr >= b + size) continue;
                        rd.BaseStream.Position = nameRva;
                        path = Encoding.Unicode.GetString(rd.ReadBytes(rd.ReadInt32()));
                        offset = addr - b;
                    }
                }
                r.FaultModule = path == null ? null : path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                r.Technical = ExplainCode(code, path == null ? addr : ulong.MaxValue)
                    + (path == null ? ", hors de tout module chargé" : " dans " + r.FaultModule + "+0x" + offset.ToString("X"));
                Explain(r, path, logsDir);
            }
        }
        catch { }
        return r;
    }

    static void Explain(CrashReport r, string path, string logsDir)
    {
        string mod = (r.FaultModule ?? "").ToLowerInvariant();
        bool system = path != null && Regex.IsMatch(path, @"[\\/](system32|syswow64)[\\/]", RegexOptions.IgnoreCase);
        if (path == null || (ReShade && !system && Proxies.Contains(mod)))
        {
            // Du code hors de tout module, ou une DLL d'emprunt à côté du jeu : quelque chose s'est accroché à l'affichage.
            r.ThirdParty = true;
            r.Cause = ReShade ? "ReShade (mod graphique)" : "Programme qui s'accroche à l'affichage (superposition ou mod)";
            r.Fix = ReShade ? "Supprime ReShade du dossier du jeu (Corriger automatiquement le fait pour toi)." : "Ferme les superpositions (Steam, Discord, OBS, MSI Afterburner) et retire les mods du dossier du jeu.";
            return;
        }
        foreach (string[] m in Modules)
        {
            if (!m[0].Split('|').Any(p => mod.StartsWith(p))) continue;
            r.Cause = m[1];
            r.Fix = m[2];
            r.ThirdParty = m[3] == "1";
            string gpu = m[1].StartsWith("Pilote graphique") ? LatestGpu(logsDir) : null;
            if (gpu == null) return;
            string[] gp = gpu.Split('|');
            r.Fix += " Carte : " + gp[0] + (gp[1].Length > 0 ? ", pilote " + gp[1] : "") + ".";
            return;
        }
    }

    /// <summary>Le code d'exception en mots, avec l'adresse sauf si elle vaut ulong.MaxValue.</summary>
    public static string ExplainCode(uint code, ulong address)
    {
        string what;
        switch (code)
        {
            case 0xC0000005: what = "accès mémoire interdit"; break;
            case 0xC0000409: what = "dépassement de tampon détecté"; break;
            case 0xC00000FD: what = "pile saturée"; break;
            case 0xC000001D: what = "instruction invalide"; break;
            case 0xC0000374: what = "tas mémoire corrompu"; break;
            case 0xC0000006: what = "page mémoire illisible"; break;
            case 0x80000003: what = "point d'arrêt"; break;
            case 0xE06D7363: what = "exception C++ non gérée"; break;
            default: what = "erreur inconnue"; break;
        }
        return "0x" + code.ToString("X8") + " (" + what + ")" + (address != ulong.MaxValue ? " à l'adresse 0x" + address.ToString("X") : "");
    }

    static readonly Regex GpuLine = new Regex(@"\b(?:GPU|Adapter|Graphics card)\s*[:=]\s*(?<name>[^(\r\n]+?)\s*(?:\((?:driver|pilote)\s*(?<drv>[^)]*)\))?\s*$", RegexOptions.IgnoreCase);

    /// <summary>"nom|pilote" de la carte graphique d'après le plus récent journal du client, ou null.</summary>
    public static string LatestGpu(string logsDir)
    {
        try
        {
            if (logsDir == null) return null;
            FileInfo log = new DirectoryInfo(logsDir).GetFiles("*.log").OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
            if (log == null) return null;
            string found = null;
            using (FileStream fs = new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs))
                for (string line; (line = sr.ReadLine()) != null;)
                {
                    Match m = GpuLine.Match(line);
                    if (m.Success) found = m.Groups["name"].Value.Trim() + "|" + m.Groups["drv"].Value.Trim();
                }
            return found;
        }
        catch { return null; }
    }
}
