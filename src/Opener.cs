using Windows.Storage;
using Windows.System;

namespace ZalvaRel;

/// Open a chat attachment with its default app; APKs are shown in Explorer instead.
public static class Opener
{
    public static async Task Open(string path, string ext)
    {
        if (ext.Equals("apk", StringComparison.OrdinalIgnoreCase))
        {
            // The path is quoted so spaces in it don't split the /select argument.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
            return;
        }
        var f = await StorageFile.GetFileFromPathAsync(path);
        // LaunchFileAsync returns false when no app is associated; GetFileFromPathAsync throws if
        // the file is missing.
        if (!await Launcher.LaunchFileAsync(f)) AppState.Toast("没有可以打开该文件的应用");
    }
}
