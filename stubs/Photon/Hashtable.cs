// A stand-in for Photon: the Hashtable that carries custom properties.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Photon's property table: a dictionary of objects whose indexer reads null for a missing key
    /// instead of throwing.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
        /// <summary>The value under the key, or null when the key is missing; setting adds or replaces.</summary>
        public new object this[object key]
        {
            get { return TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }
    }
}
