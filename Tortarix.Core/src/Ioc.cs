/*
 * Static service locator: Resolve returns a cached instance for T if there is one, otherwise asks
 * the assigned provider, and throws InvalidOperationException when no provider is set.
 */
namespace Tortarix;

using Microsoft.Extensions.DependencyInjection;

public static class Ioc
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Type, object> Singletons = new();
    public static IServiceProvider? Provider { get; set; }

    public static T Resolve<T>()
    {
        if (Singletons.TryGetValue(typeof(T), out var existing))
            return (T)existing;

        var provider = Provider;
        if (provider is not null)
            return provider.GetRequiredService<T>();

        throw new System.InvalidOperationException($"Service {typeof(T).Name} not registered.");
    }
}
