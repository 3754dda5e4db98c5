using System.Windows.Media;
using GalvoLor.Launcher.Core;
using GalvoLor.Shared;
namespace GalvoLor.Launcher.Services;

public static class HandballMedia {
    private const string Prefix = "HandballPC/Content/HubPreview/";
    private static readonly string[] Names = ["hero.png", "arena.png", "action.png", "keeper.png"];
    /// <summary>
    /// Allows one holder at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    private static string? cachedKey; private static ImageSource[] cached = [];
    /// <summary>
    /// Returns null unless the game, access type, signed-in user and selected channel all point at
    /// admin, and exactly one admin channel with a build id exists.
    /// </summary>
    private static string? Key(GameInfo game) {
        if (game.Slug != "handball" || !game.Access.CanPlay || !string.Equals(game.Access.Type, "admin", StringComparison.OrdinalIgnoreCase) || AppState.User == null || AppState.Channel(game.Slug) != "admin") return null;
        var channels = game.Channels.Where(c => c.Name == "admin").Take(2).ToArray();
        return channels.Length == 1 && channels[0].BuildId is { } id ? $"{AppState.Client.BaseUrl}|{AppState.User.Id}|{id}" : null;
    }
    /// <summary>
    /// Images are served only while the cache key matches; the first image is the hero, the rest
    /// form the gallery.
    /// </summary>
    public static ImageSource? Hero(GameInfo game) { var key = Key(game); return key != null && key == cachedKey ? cached.FirstOrDefault() : null; }
    public static IReadOnlyList<ImageSource> Gallery(GameInfo game) { var key = Key(game); return key != null && key == cachedKey ? cached.Skip(1).ToArray() : []; }
}
