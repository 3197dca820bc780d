// A stand-in for the game engine: AudioMixer and AudioMixerGroup, holding exposed parameters; nothing is heard.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    /// <summary>
    /// A mixer with exposed parameters. Each exposed parameter has an authored default; SetFloat overrides it
    /// and ClearFloat removes the override. Names that are not exposed are refused.
    /// </summary>
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> defaults = new Dictionary<string, float>();
        private readonly Dictionary<string, float> overrides = new Dictionary<string, float>();

        /// <summary>Stand-in only, a host call: a mixer with no exposed parameter.</summary>
        public AudioMixer()
        {
            name = "";
        }

        /// <summary>Stand-in only, a host call: exposes a parameter with its authored default value.</summary>
        public void ExposeParameter(string name, float defaultValue)
        {
            defaults[name] = defaultValue;
        }

        /// <summary>Overrides an exposed parameter; false (and nothing set) when the name is not exposed.</summary>
        public bool SetFloat(string name, float value)
        {
            if (name == null || !defaults.ContainsKey(name))
                return false;
            overrides[name] = value;
            return true;
        }

        /// <summary>The parameter's value (its override, else its default); false and 0 when it is not exposed.</summary>
        public bool GetFloat(string name, out float value)
        {
            value = 0f;
            if (name == null || !defaults.TryGetValue(name, out float authored))
                return false;
            value = overrides.TryGetValue(name, out float set) ? set : authored;
            return true;
        }

        /// <summary>Removes the override so the parameter returns to its default; false when it is not exposed.</summary>
        public bool ClearFloat(string name)
        {
            if (name == null || !defaults.ContainsKey(name))
                return false;
            overrides.Remove(name);
            return true;
        }
    }

    /// <summary>A group of a mixer that sources play into.</summary>
    public class AudioMixerGroup : Object
    {
        /// <summary>Stand-in only, a host call: a group of the mixer with the given name.</summary>
        public AudioMixerGroup(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
        }

        /// <summary>The mixer the group belongs to.</summary>
        public AudioMixer audioMixer { get; }
    }
}
