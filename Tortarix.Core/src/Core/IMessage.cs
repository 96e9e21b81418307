/*
 * Declares a type-parameterised publish/subscribe bus and receivers that are handed a bus.
 */
using System.Collections.Concurrent;

namespace Tortarix.Core;

public interface IMessageBus
{
    void Publish<T>(T message);
    void Subscribe<T>(Action<T> handler);
    void Unsubscribe<T>(Action<T> handler);
}

public interface IMessageReceiver
{
    void Receive(IMessageBus bus);
}
