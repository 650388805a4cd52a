// Stand-in for TABS' ServiceLocator: the game's services (GameStateManager, GameModeService, ...), one
// instance of each for the whole run, created on first request.
using System;
using System.Collections.Generic;

public static class ServiceLocator
{
    private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static T GetService<T>() where T : class, new()
    {
        object service;
        if (!services.TryGetValue(typeof(T), out service))
        {
            service = new T();
            services[typeof(T)] = service;
        }
        return (T)service;
    }
}
