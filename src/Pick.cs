namespace ZalvaRel;

/// System file picker handles long paths, network mounts, MTP devices and
/// permission scoping that a hand-rolled dialog can't, for free.
public static class Pick
{
    /// Must be called from the UI thread (InitializeWithWindow + Show aren't thread-agnostic).
    public static async Task<Windows.Storage.StorageFile?> File(params string[] exts)
    {
        var p = new Windows.Storage.Pickers.FileOpenPicker();
        WinRT.Interop.InitializeWithWindow.Initialize(p, WinRT.Interop.WindowNative.GetWindowHandle(AppState.Window!));
        // With no extensions, all files are allowed; the picker needs at least one filter.
        if (exts.Length == 0) p.FileTypeFilter.Add("*"); else foreach (var e in exts) p.FileTypeFilter.Add(e);
        return await p.PickSingleFileAsync();
    }

    /// Copy the picked file into the "up" cache dir under a fresh GUID name and return that
    /// path + original name. A GUID path can't clobber whatever is already in the cache dir.
    public static async Task<(string Path, string Name)> ToCache(Windows.Storage.StorageFile f)
    {
        // The cache file has no extension; the original name is returned alongside so uploads keep
        // it.
        var path = Path.Combine(Settings.CacheDir("up"), Guid.NewGuid().ToString("N"));
        await using var src = (await f.OpenReadAsync()).AsStreamForRead();
        // File.Create truncates any existing file, but a fresh GUID makes a collision practically
        // impossible.
        await using var dst = System.IO.File.Create(path);
        await src.CopyToAsync(dst);
        // The caller owns the cache file and decides when to delete it.
        return (path, f.Name);
    }
}
