/*
 * In-process publish/subscribe keyed by the exact compile-time type T, with a lock guarding the
 * handler table.
 */
namespace Tortarix.Core;

public sealed class MessageBus : IMessageBus
{
    private readonly Dictionary<Type, List<Delegate>> _handlers = new();
    private readonly object _lock = new();

    public void Subscribe<T>(Action<T> handler)
    {
        lock (_lock)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list))
            {
                list = [];
                _handlers[typeof(T)] = list;
            }
            list.Add(handler);
        }
    }

    public void Unsubscribe<T>(Action<T> handler)
    {
        lock (_lock)
        {
            if (_handlers.TryGetValue(typeof(T), out var list))
                list.Remove(handler);
        }
    }

    public void Publish<T>(T message)
    {
        List<Delegate> snapshot;
        lock (_lock)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list))
                return;
            // Copying under the lock lets handlers subscribe or unsubscribe during dispatch. The
            // handlers then run outside the lock on the publishing thread, and a handler that
            // throws stops the ones after it.
            snapshot = list.ToList();
        }
        foreach (var handler in snapshot)
            ((Action<T>)handler)(message);
    }
}
