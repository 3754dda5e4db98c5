/*
 * Keeps friends, requests, loaded conversations and notifications in static state, refreshed every
 * three seconds by a dispatcher timer. Start resets cursors and caches, then syncs at once. Stop
 * only halts the timer and clears State and OpenChat. SyncAsync sends the last message and
 * notification ids as cursors, merges the reply and raises events, while ConversationAsync fetches
 * a whole conversation once for later syncs to extend.
 */
using System.Windows.Threading;
using GalvoLor.Launcher.Core;

namespace GalvoLor.Launcher.Services;

/// <summary>Live social state for the running launcher: friends, pending requests and direct messages.</summary>
public static class SocialService
{
    private static readonly DispatcherTimer Timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// A value of -1 means no sync has happened yet. The first request then sends long.MaxValue,
    /// and that reply's messages raise no MessageArrived.
    /// </summary>
    private static long _lastMessageId = -1;
    private static long _lastNotificationId;
    /// <summary>
    /// Keeps timer ticks from starting a second sync while one is still awaiting the server.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// Bumped by every Start, so a sync still awaiting a reply from before it drops that reply and
    /// no longer blocks the new session's syncs.
    /// </summary>
    private static int _generation;

    public static SocialSync? State { get; private set; }
    public static readonly Dictionary<Guid, List<DirectMessageInfo>> Conversations = [];
    public static readonly List<NotificationInfo> Notifications = [];
    public static Guid? OpenChat { get; set; }
    public static event Action? Changed;
    public static event Action<DirectMessageInfo>? MessageArrived;
    public static event Action<NotificationInfo>? NotificationArrived;

    static SocialService()
    {
        Timer.Tick += async (_, _) => await SyncAsync();
    }

    public static void Start()
    {
        _generation++;
        // Clearing the flag lets the new session sync even if an old call is still pending. The
        // generation check in finally keeps that old call from clearing the new session's flag.
        _busy = false;
        _lastMessageId = -1;
        _lastNotificationId = 0;
        Conversations.Clear();
        Notifications.Clear();
        State = null;
        Timer.Start();
        _ = SyncAsync();
    }

    public static void Stop()
    {
        Timer.Stop();
        State = null;
        OpenChat = null;
    }

    public static async Task SyncAsync()
    {
        if (_busy || AppState.User is null) return;
        _busy = true;
        var generation = _generation;
        try
        {
            var sync = await SocialApi.SyncAsync(AppState.Client, _lastMessageId < 0 ? long.MaxValue : _lastMessageId, _lastNotificationId);
            if (generation != _generation) return;
            var firstLoad = _lastMessageId < 0;
            foreach (var message in sync.Messages)
            {
                var key = message.FromId == AppState.User.Id ? message.ToId : message.FromId;
                // New messages are appended only to conversations already loaded, and only when
                // their id is not present yet. Unloaded conversations are fetched whole later.
                if (Conversations.TryGetValue(key, out var list) && list.All(x => x.Id != message.Id)) list.Add(message);
            }
            if (!firstLoad)
                foreach (var message in sync.Messages.Where(m => m.FromId != AppState.User.Id))
                    MessageArrived?.Invoke(message);
            _lastMessageId = Math.Max(_lastMessageId, sync.LastMessageId);
            // Only ids above the cursor are taken, oldest first, and each is inserted at index 0,
            // so the list stays newest first.
            foreach (var notification in sync.Notifications.OrderBy(n => n.Id).Where(n => n.Id > _lastNotificationId))
            {
                Notifications.Insert(0, notification);
                if (_lastNotificationId > 0 && !notification.Read) NotificationArrived?.Invoke(notification);
            }
            if (sync.Notifications.Count > 0) _lastNotificationId = Math.Max(_lastNotificationId, sync.Notifications.Max(n => n.Id));
            // For example, a first sync with no notifications moves the cursor from 0 to 1.
            // Without this, the next sync's unread notifications would not raise events.
            if (_lastNotificationId == 0) _lastNotificationId = 1;
            State = sync;
            // The chat is marked read, without awaiting, only when the window is active, a chat is
            // open and the server reports unread messages from that friend.
            if (MainWindow.Instance.IsActive && OpenChat is { } open && sync.Friends.FirstOrDefault(f => f.Person.UserId == open) is { Unread: > 0 })
                _ = SocialApi.MarkReadAsync(AppState.Client, open);
            Changed?.Invoke();
        }
        catch { /* offline - keep the previous state */ }
        finally { if (generation == _generation) _busy = false; }
    }

    /// <summary>
    /// Returns the cached list instance that SyncAsync appends to. Two simultaneous calls for the
    /// same user both fetch, and the later assignment wins.
    /// </summary>
    public static async Task<List<DirectMessageInfo>> ConversationAsync(Guid userId)
    {
        if (!Conversations.TryGetValue(userId, out var loaded))
        {
            loaded = await SocialApi.ConversationAsync(AppState.Client, userId);
            Conversations[userId] = loaded;
        }
        return loaded;
    }
}

/// <summary>
/// RestoreAsync proceeds only while the slug's kind is None.
/// </summary>
public enum OpKind { None, Install, Repair, Starting, Running, Queued }
