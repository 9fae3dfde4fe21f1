/*
 * Keeps the most recently seen viewers from chat events so that a handle can be resolved to a
 * viewer record. A linked list holds recency order, newest first. Two dictionaries point into its
 * nodes, one by normalized handle and one by non-empty user id. Remove keeps all three in step.
 */
namespace SOLLERIA.Core;

// Bounded, case-sensitive cache of recently seen platform identities.
public sealed class ChatSpeechViewerIndex
{
    public const int DefaultCapacity = 256;
    readonly int _capacity;
    readonly LinkedList<ChatSpeechViewer> _order = new();
    readonly Dictionary<string, LinkedListNode<ChatSpeechViewer>> _byHandle =
        new(StringComparer.Ordinal);
    readonly Dictionary<string, LinkedListNode<ChatSpeechViewer>> _byUserId =
        new(StringComparer.Ordinal);

    public ChatSpeechViewerIndex(int capacity = DefaultCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    public int Count => _order.Count;

    /// <summary>
    /// Seeing a viewer again moves them to the front; events with an invalid handle are ignored.
    /// </summary>
    public void Remember(LiveEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        if (!ChatSpeechIdentity.TryNormalizeHandle(evt.Handle, out var handle)) return;
        var userId = evt.UserId ?? string.Empty;

        // Any old entry matching the handle or the user id is dropped first, so no handle or id
        // maps to two nodes; this can remove two different entries.
        if (_byHandle.TryGetValue(handle, out var existing)) Remove(existing);
        if (userId.Length > 0 && _byUserId.TryGetValue(userId, out existing))
            Remove(existing);

        var viewer = new ChatSpeechViewer(
            userId,
            handle,
            ChatSpeechIdentity.SafeDisplayName(evt.UserName),
            ChatSpeechIdentity.SafeAvatarOrEmpty(evt.AvatarUrl));
        // The new node goes to the front, and entries beyond capacity are evicted from the tail,
        // where the least recently remembered viewer sits.
        var node = _order.AddFirst(viewer);
        _byHandle[handle] = node;
        if (userId.Length > 0) _byUserId[userId] = node;
        while (_order.Count > _capacity) Remove(_order.Last!);
    }

    public ChatSpeechViewer? Find(string? handle)
    {
        return ChatSpeechIdentity.TryNormalizeHandle(handle, out var normalized)
            && _byHandle.TryGetValue(normalized, out var node)
            ? node.Value
            : null;
    }

    public void Clear()
    {
        _order.Clear();
        _byHandle.Clear();
        _byUserId.Clear();
    }

    void Remove(LinkedListNode<ChatSpeechViewer> node)
    {
        _byHandle.Remove(node.Value.Handle);
        if (node.Value.UserId.Length > 0) _byUserId.Remove(node.Value.UserId);
        _order.Remove(node);
    }
}
