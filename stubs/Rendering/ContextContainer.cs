// Stand-in for the render pipeline's ContextContainer and ContextItem (UnityEngine.Rendering): one item of each type per frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class ContextItem
    {
        public abstract void Reset();
    }

    public class ContextContainer : IDisposable
    {
        private readonly Dictionary<Type, ContextItem> _items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new()
        {
            if (!_items.TryGetValue(typeof(T), out ContextItem item))
            {
                throw new InvalidOperationException($"Type {typeof(T).FullName} has not been created yet.");
            }

            return (T)item;
        }

        public T Create<T>() where T : ContextItem, new()
        {
            if (_items.ContainsKey(typeof(T)))
            {
                throw new InvalidOperationException($"Type {typeof(T).FullName} has already been created.");
            }

            var item = new T();
            _items[typeof(T)] = item;
            return item;
        }

        public void Dispose()
        {
            foreach (ContextItem item in _items.Values)
            {
                item.Reset();
            }

            // Dispose drops every item, so the next Create makes a new one; URP's container keeps
            // each reset item and reuses it.
            _items.Clear();
        }
    }
}
