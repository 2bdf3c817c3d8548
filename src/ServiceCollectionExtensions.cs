using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Nefarius.ViGEm.Runtime.Updater;

/// <summary>
/// Extension methods to configure DI container.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Injects the <see cref="UpdateNotificationListener"/> as singleton.
    /// </summary>
    /// <param name="collection">The <see cref="IServiceCollection"/> to configure.</param>
    /// <returns>The passed in <see cref="IServiceCollection"/> reference for builder pattern.</returns>
    public static IServiceCollection AddUpdateNotificationListener(this IServiceCollection collection)
    {
        // TryAdd keeps an earlier registration, so calling this twice or after a custom
        // registration never adds a second listener; the container builds its own instance,
        // separate from Instance.
        collection.TryAddSingleton(_ => new UpdateNotificationListener());
            
        return collection;
    }
}
