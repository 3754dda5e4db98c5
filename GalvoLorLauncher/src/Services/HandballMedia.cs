/*
 * Keeps the handball preview images in a static cache tied to a key made of the server address,
 * user id and admin build id. EnsureAsync fetches the four listed files through InstallEngine into
 * a data folder, decodes them and records the key. Hero and Gallery only read the cache. They
 * return nothing until EnsureAsync has succeeded for the same key.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalvoLor.Launcher.Core;
using GalvoLor.Shared;
namespace GalvoLor.Launcher.Services;

public static class HandballMedia {
    private const string Prefix = "HandballPC/Content/HubPreview/";
    private static readonly string[] Names = ["hero.png", "arena.png", "action.png", "keeper.png"];
    /// <summary>
    /// Gate lets only one EnsureAsync load run at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    private static string? cachedKey; private static ImageSource[] cached = [];
    private static string? Key(GameInfo game) {
        if (game.Slug != "handball" || !game.Access.CanPlay || !string.Equals(game.Access.Type, "admin", StringComparison.OrdinalIgnoreCase) || AppState.User == null || AppState.Channel(game.Slug) != "admin") return null;
        // Taking two is enough to tell one admin channel from several. With none, with several or
        // without a build id there is no key.
        var channels = game.Channels.Where(c => c.Name == "admin").Take(2).ToArray();
        return channels.Length == 1 && channels[0].BuildId is { } id ? $"{AppState.Client.BaseUrl}|{AppState.User.Id}|{id}" : null;
    }
    /// <summary>
    /// cached keeps the order of Names, so its first entry is hero.png and Gallery returns the
    /// other three.
    /// </summary>
    public static ImageSource? Hero(GameInfo game) { var key = Key(game); return key != null && key == cachedKey ? cached.FirstOrDefault() : null; }
    public static IReadOnlyList<ImageSource> Gallery(GameInfo game) { var key = Key(game); return key != null && key == cachedKey ? cached.Skip(1).ToArray() : []; }
    /// <summary>
    /// Loads the four preview images of the admin channel's build for the current key: the build's
    /// files come through the hub like any install, just those four, into a cache folder. True when
    /// they were loaded anew; false without a key, when nothing changed or loading failed.
    /// </summary>
    public static async Task<bool> EnsureAsync(GameInfo game) {
        var key = Key(game);
        if (key == null) return false;
        await Gate.WaitAsync();
        try {
            // Checked again after waiting, so a call queued behind one that just loaded the same
            // key does nothing.
            if (key == cachedKey) return false;
            var m = await AppState.Client.ManifestAsync(game.Slug, "admin");
            var files = Names.Select(n => m.Manifest.Files.FirstOrDefault(f => f.Path == Prefix + n)).ToArray();
            // All four files must be in the manifest. Otherwise nothing is fetched and the
            // previous cache stays.
            if (files.Any(f => f == null)) return false;
            var dir = Path.Combine(AppState.DataDir, "HubPreview", game.Slug);
            var preview = new BuildManifest { Game = m.Manifest.Game, Version = m.Manifest.Version, Files = files.ToList()! };
            await new InstallEngine(AppState.Client.Api).InstallAsync(dir, m.BuildId.ToString(), m.Channel, preview, null, CancellationToken.None);
            cached = files.Select(f => {
                using var stream = File.OpenRead(Path.Combine(dir, f!.Path));
                var image = new BitmapImage();
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.DecodePixelWidth = 1600; image.EndInit();
                image.Freeze();
                return (ImageSource)image;
            }).ToArray();
            cachedKey = key;
            return true;
        } catch (Exception) { return false; }
        finally { Gate.Release(); }
    }
}
