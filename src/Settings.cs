using System;
using System.IO;
using System.Text.Json;
using BepInEx;

namespace FmFc;

/// <summary>
/// The plug-in's own choices, kept in fmfc.json in the BepInEx config folder: whether to skip the
/// match on its own, and which club is mine (name, team id, and whether the plug-in chose it).
/// </summary>
internal static class Settings
{
    public static bool AutoSkip { get; set; }
    public static string Club { get; set; } = "";
    public static uint TeamId { get; set; }
    /// <summary>True when the plug-in chose the club itself (from an export), not the user.</summary>
    public static bool ClubAuto { get; set; }

    static string FilePath => Path.Combine(Paths.ConfigPath, "fmfc.json");

    sealed class Data
    {
        public bool AutoSkip { get; set; }
        public string Club { get; set; } = "";
        public uint TeamId { get; set; }
        public bool ClubAuto { get; set; }
    }

    /// <summary>A missing or unreadable file leaves the defaults (no auto skip, no club).</summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath));
            if (d == null) return;
            AutoSkip = d.AutoSkip;
            Club = d.Club ?? "";
            TeamId = d.TeamId;
            ClubAuto = d.ClubAuto;
        }
        catch (Exception e) { Plugin.L.LogWarning("fmfc.json: " + e.Message); }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            var d = new Data { AutoSkip = AutoSkip, Club = Club, TeamId = TeamId, ClubAuto = ClubAuto };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Plugin.L.LogWarning("fmfc.json: " + e.Message); }
    }
}
