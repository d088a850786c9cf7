/*
 * Keeps string settings in a dictionary loaded once from a JSON file under the local app data
 * folder and rewrites the whole file after every Set. Typed accessors parse stored strings and
 * fall back to 0, and per-user keys embed the user id. A missing or unreadable file gives an empty
 * dictionary, and write errors are swallowed, so a failed save only loses persistence.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZalvaRel;

/// <summary>存储于 %LOCALAPPDATA%\ZalvaRel\settings.json；下载目录、缓存目录亦从此获取。</summary>
public static class Settings
{
    static readonly string Dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ZalvaRel");
    static readonly string FilePath = Path.Combine(Dir, "settings.json");
    /// <summary>
    /// Must stay after Dir and FilePath: static field initializers run in textual order and Load
    /// reads FilePath.
    /// </summary>
    static Dictionary<string, string> _d = Load();

    static Dictionary<string, string> Load()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>(); } catch { return new Dictionary<string, string>(); }
    }
    static void Save()
    {
        try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, JsonSerializer.Serialize(_d)); } catch { }
    }

    static string Get(string k, string def = "") => _d.TryGetValue(k, out var v) ? v : def;
    static void Set(string k, string v) { _d[k] = v; Save(); }

    public static string Token { get => Get("token"); set => Set("token", value); }
    /// <summary>
    /// A missing or non-numeric stored value reads as 0.
    /// </summary>
    public static int ChatSince { get => int.TryParse(Get("chat_since"), out var v) ? v : 0; set => Set("chat_since", value.ToString()); }
    public static string DeviceId
    {
        // Created lazily on first read as 32 hex digits (Guid format "N") and saved, so later
        // reads return the same id.
        get { var v = Get("device_id"); if (v.Length == 0) { v = System.Guid.NewGuid().ToString("N"); Set("device_id", v); } return v; }
    }
    public static int LastProject(int uid) => int.TryParse(Get($"last_project_{uid}"), out var v) ? v : 0;
    /// <summary>
    /// Key example: uid 7 writes "last_project_7", keeping each user's choice separate.
    /// </summary>
    public static void SetLastProject(int uid, int pid) => Set($"last_project_{uid}", pid.ToString());
    public static int AiModel(int uid) => int.TryParse(Get($"ai_model_{uid}"), out var v) ? v : 0;
    public static void SetAiModel(int uid, int id) => Set($"ai_model_{uid}", id.ToString());

    /// <summary>下载目录：%USERPROFILE%\Downloads\ZalvaRel。</summary>
    public static string DownloadsDir()
    {
        var dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads", "ZalvaRel");
        // CreateDirectory does nothing when the folder exists, so each call ensures it is present
        // before returning.
        Directory.CreateDirectory(dir);
        return dir;
    }
    /// <summary>缓存目录（按用途分子目录）。</summary>
    public static string CacheDir(string sub)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ZalvaRel", sub);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
