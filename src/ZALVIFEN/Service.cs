using System;
using System.Collections.Generic;

namespace ZALVIFEN
{
    // The game's service locator: one instance of each service type; a lookup by a base type or
    // interface finds the service that derives from it.
    public static class Service
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static void Register<T>(T service) where T : class
        {
            if (service == null)
                return;

            // Keyed by the runtime type, not T, so a second service of the same class replaces the
            // first. Null is ignored.
            _services[service.GetType()] = service;
        }

        public static bool Get<T>(out T service) where T : class
        {
            if (_services.TryGetValue(typeof(T), out object registered) && IsAlive(registered))
            {
                service = (T)registered;
                return true;
            }

            // Fallback for base types and interfaces. If several services match, the one returned
            // follows the dictionary's enumeration order.
            foreach (object candidate in _services.Values)
            {
                if (candidate is T match && IsAlive(candidate))
                {
                    service = match;
                    return true;
                }
            }

            service = null;
            return false;
        }

        // A destroyed Unity object stays in the table but is no longer a service.
        private static bool IsAlive(object service)
        {
            // Unity's == reports a destroyed object as null even while the reference is still
            // held.
            if (service is UnityEngine.Object unityObject)
                return unityObject != null;

            return service != null;
        }
    }
}
