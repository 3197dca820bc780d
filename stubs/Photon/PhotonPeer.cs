// A stand-in for Photon: the peer (custom type registry, traffic counters, network simulation settings).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Turns a value of a registered custom type into bytes.</summary>
    public delegate byte[] SerializeMethod(object customObject);

    /// <summary>Turns bytes back into a value of a registered custom type.</summary>
    public delegate object DeserializeMethod(byte[] serializedCustomObject);

    /// <summary>
    /// The connection to the server. In the stand-in it holds the custom types registered for the wire,
    /// counts the bytes that the loopback moves, and holds the network simulation settings.
    /// </summary>
    public class PhotonPeer
    {
        private static readonly Dictionary<Type, (byte code, SerializeMethod serialize, DeserializeMethod deserialize)> customTypes =
            new Dictionary<Type, (byte, SerializeMethod, DeserializeMethod)>();

        /// <summary>Bytes received so far (an estimate of the wire size of what the loopback delivered).</summary>
        public long BytesIn { get; internal set; }

        /// <summary>Bytes sent so far (an estimate of the wire size of what the client sent).</summary>
        public long BytesOut { get; internal set; }

        /// <summary>Lag and loss settings; held only, as on a peer whose simulation is not enabled.</summary>
        public NetworkSimulationSet NetworkSimulationSettings { get; } = new NetworkSimulationSet();

        /// <summary>
        /// Registers a type that may be sent, with its one-byte code and its (de)serializer. False when the
        /// type or the code is taken. Registrations last for the process, as in Photon.
        /// </summary>
        public static bool RegisterType(Type customType, byte code, SerializeMethod serializeMethod, DeserializeMethod constructor)
        {
            if (customType == null || serializeMethod == null || constructor == null || customTypes.ContainsKey(customType))
                return false;
            foreach (var entry in customTypes.Values) {
                if (entry.code == code)
                    return false;
            }
            customTypes[customType] = (code, serializeMethod, constructor);
            return true;
        }

        /// <summary>
        /// The value as the receiving side gets it: a registered type goes through its serializer and back,
        /// arrays and tables are copied. Any other value passes as it is (the stand-in does not refuse types).
        /// </summary>
        internal static object CopyForWire(object value)
        {
            if (value == null)
                return null;
            if (customTypes.TryGetValue(value.GetType(), out var custom))
                return custom.deserialize(custom.serialize(value));
            if (value is Array array) {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(CopyForWire(copy.GetValue(i)), i);
                return copy;
            }
            if (value is Hashtable table) {
                var copy = new Hashtable();
                foreach (KeyValuePair<object, object> pair in table)
                    copy[pair.Key] = CopyForWire(pair.Value);
                return copy;
            }
            return value;
        }

        /// <summary>An estimate of the size of a value in Photon's binary protocol (a type byte and the payload).</summary>
        internal static int WireSize(object value)
        {
            switch (value) {
                case null: return 1;
                case bool _:
                case byte _: return 2;
                case short _: return 3;
                case int _:
                case float _: return 5;
                case long _:
                case double _: return 9;
                case string s: return 3 + System.Text.Encoding.UTF8.GetByteCount(s);
                case Vector2 _: return 10;
                case Vector3 _: return 14;
                case Quaternion _: return 18;
                case Array array: {
                    int size = 3;
                    foreach (object item in array)
                        size += WireSize(item);
                    return size;
                }
                case Hashtable table: {
                    int size = 3;
                    foreach (KeyValuePair<object, object> pair in table)
                        size += WireSize(pair.Key) + WireSize(pair.Value);
                    return size;
                }
            }
            if (customTypes.TryGetValue(value.GetType(), out var custom))
                return 4 + custom.serialize(value).Length;
            return 9;
        }
    }

    /// <summary>Network simulation settings: lag in milliseconds and loss in percent, each way.</summary>
    public class NetworkSimulationSet
    {
        /// <summary>Milliseconds added to incoming messages.</summary>
        public int IncomingLag { get; set; }

        /// <summary>Milliseconds added to outgoing messages.</summary>
        public int OutgoingLag { get; set; }

        /// <summary>Percent of incoming messages dropped.</summary>
        public int IncomingLossPercentage { get; set; }

        /// <summary>Percent of outgoing messages dropped.</summary>
        public int OutgoingLossPercentage { get; set; }
    }
}
