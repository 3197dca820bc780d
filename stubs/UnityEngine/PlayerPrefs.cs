// A stand-in for the game engine: PlayerPrefs, kept in a JSON file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Typed key/value preferences kept in "playerprefs.json" under <see cref="Application.persistentDataPath"/>.
    /// The file is read on first access (and again whenever that folder changes) and written after every
    /// change, so values survive a restart even without <see cref="Save"/>. A key read as another type than
    /// it was stored with gives the default value, as in the engine.
    /// </summary>
    public static class PlayerPrefs
    {
        /// <summary>The name of the preferences file inside the persistent data folder.</summary>
        public const string FileName = "playerprefs.json";

        private enum Kind
        {
            Int,
            Float,
            String
        }

        private struct Entry
        {
            public Kind kind;
            public int intValue;
            public float floatValue;
            public string stringValue;
        }

        private static readonly object gate = new object();
        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private static string loadedFile;

        /// <summary>The int stored under the key, or <paramref name="defaultValue"/>.</summary>
        public static int GetInt(string key, int defaultValue)
        {
            lock (gate)
            {
                Entry entry;
                if (Entries().TryGetValue(key, out entry) && entry.kind == Kind.Int)
                {
                    return entry.intValue;
                }
                return defaultValue;
            }
        }

        /// <summary>Stores an int under the key.</summary>
        public static void SetInt(string key, int value)
        {
            lock (gate)
            {
                Entries()[CheckKey(key)] = new Entry { kind = Kind.Int, intValue = value };
                Write();
            }
        }

        /// <summary>The float stored under the key, or 0.</summary>
        public static float GetFloat(string key)
        {
            lock (gate)
            {
                Entry entry;
                if (Entries().TryGetValue(key, out entry) && entry.kind == Kind.Float)
                {
                    return entry.floatValue;
                }
                return 0f;
            }
        }

        /// <summary>Stores a float under the key.</summary>
        public static void SetFloat(string key, float value)
        {
            lock (gate)
            {
                Entries()[CheckKey(key)] = new Entry { kind = Kind.Float, floatValue = value };
                Write();
            }
        }

        /// <summary>The string stored under the key, or "".</summary>
        public static string GetString(string key)
        {
            lock (gate)
            {
                Entry entry;
                if (Entries().TryGetValue(key, out entry) && entry.kind == Kind.String)
                {
                    return entry.stringValue;
                }
                return "";
            }
        }

        /// <summary>Stores a string under the key (null is stored as "").</summary>
        public static void SetString(string key, string value)
        {
            lock (gate)
            {
                Entries()[CheckKey(key)] = new Entry { kind = Kind.String, stringValue = value ?? "" };
                Write();
            }
        }

        /// <summary>Whether a value of any type is stored under the key.</summary>
        public static bool HasKey(string key)
        {
            lock (gate)
            {
                return key != null && Entries().ContainsKey(key);
            }
        }

        /// <summary>Removes the key and its value.</summary>
        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                if (key != null && Entries().Remove(key))
                {
                    Write();
                }
            }
        }

        /// <summary>Writes the preferences to disk.</summary>
        public static void Save()
        {
            lock (gate)
            {
                Entries();
                Write();
            }
        }

        private static string CheckKey(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            return key;
        }

        /// <summary>The entries for the current persistent data folder, read from its file when it changed.</summary>
        private static Dictionary<string, Entry> Entries()
        {
            string file = Path.Combine(Application.persistentDataPath, FileName);
            if (file != loadedFile)
            {
                entries.Clear();
                loadedFile = file;
                Read(file);
            }
            return entries;
        }

        private static void Read(string file)
        {
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    if (document.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        return;
                    }
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    {
                        Entry entry;
                        if (TryReadEntry(property.Value, out entry))
                        {
                            entries[property.Name] = entry;
                        }
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + file + ": " + e.Message);
            }
        }

        private static bool TryReadEntry(JsonElement element, out Entry entry)
        {
            entry = default;
            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            JsonElement type;
            JsonElement value;
            if (!element.TryGetProperty("type", out type) || !element.TryGetProperty("value", out value))
            {
                return false;
            }
            string typeName = type.ValueKind == JsonValueKind.String ? type.GetString() : null;
            if (typeName == "int" && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out entry.intValue))
            {
                entry.kind = Kind.Int;
                return true;
            }
            if (typeName == "string" && value.ValueKind == JsonValueKind.String)
            {
                entry.kind = Kind.String;
                entry.stringValue = value.GetString();
                return true;
            }
            if (typeName == "float")
            {
                string text = value.ValueKind == JsonValueKind.String ? value.GetString()
                    : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : null;
                if (text != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out entry.floatValue))
                {
                    entry.kind = Kind.Float;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Writes all entries to the file through a temporary file, so a crash leaves the old file whole.</summary>
        private static void Write()
        {
            string file = loadedFile;
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    foreach (KeyValuePair<string, Entry> pair in entries)
                    {
                        writer.WriteStartObject(pair.Key);
                        if (pair.Value.kind == Kind.Int)
                        {
                            writer.WriteString("type", "int");
                            writer.WriteNumber("value", pair.Value.intValue);
                        }
                        else if (pair.Value.kind == Kind.String)
                        {
                            writer.WriteString("type", "string");
                            writer.WriteString("value", pair.Value.stringValue);
                        }
                        else
                        {
                            float value = pair.Value.floatValue;
                            writer.WriteString("type", "float");
                            if (float.IsFinite(value))
                            {
                                writer.WriteNumber("value", value);
                            }
                            else
                            {
                                writer.WriteString("value", value.ToString("R", CultureInfo.InvariantCulture));
                            }
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                string temp = file + "." + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".tmp";
                File.WriteAllBytes(temp, stream.ToArray());
                File.Move(temp, file, true);
            }
        }
    }
}
