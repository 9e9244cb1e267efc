// Stand-in for Unity's ScriptableObject (UnityEngine).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool EnableCalled;

        public ScriptableObject()
        {
            World.ScriptableObjects.Add(this);
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Initialize();
            return so;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type t in asm.GetTypes())
                {
                    if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t))
                    {
                        return CreateInstance(t);
                    }
                }
            }
            return null;
        }

        internal void Initialize()
        {
            Messages.Invoke(this, "Awake");
            if (!IsDestroyed && !EnableCalled)
            {
                EnableCalled = true;
                Messages.Invoke(this, "OnEnable");
            }
        }

        /// <summary>
        /// The body is empty in this stub, so calling it records nothing. Unity's SetDirty marks
        /// the object as changed so that the editor saves it.
        /// </summary>
        public void SetDirty()
        {
        }
    }
}
