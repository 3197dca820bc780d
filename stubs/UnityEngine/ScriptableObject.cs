// A stand-in for the game engine: ScriptableObject, a data asset.
using System;

namespace UnityEngine
{
    /// <summary>A data asset that lives outside the scene; Awake and OnEnable run when it is created.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }
}
