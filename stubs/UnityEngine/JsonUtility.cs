// A stand-in for the game engine: JsonUtility, the engine's field-based JSON serializer, built on System.Text.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Converts objects to and from JSON by the engine's serialization rules: the public instance fields and the
    /// [SerializeField] non-public ones (not static, const, readonly or [NonSerialized]) are written, properties
    /// never. A field's value may be a primitive, a string, an enum (written as its number), a [Serializable]
    /// class or struct (nested to a limited depth; a null class is written as a fresh instance), an engine
    /// struct such as Vector3, or a one-dimensional array or List of those. Engine object references,
    /// dictionaries and other types are skipped. Reading ignores unknown keys and leaves missing fields as they are.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>How many levels of nested classes are written or read, the root included.</summary>
        private const int MaxDepth = 10;

        private static readonly Assembly EngineAssembly = typeof(JsonUtility).Assembly;
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> FieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();
        private static readonly ConcurrentDictionary<Type, bool> ValueTypeCache = new ConcurrentDictionary<Type, bool>();

        /// <summary>The object's serialized fields as compact JSON; "" for null.</summary>
        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        /// <summary>The object's serialized fields as JSON, indented by four spaces when <paramref name="prettyPrint"/> is set.</summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null || (obj is Object engineObject && engineObject == null))
            {
                return string.Empty;
            }
            JsonWriterOptions options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                NewLine = "\n",
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, options))
                {
                    Type type = obj.GetType();
                    if (IsObjectType(type))
                    {
                        WriteObject(writer, obj, type, 0);
                    }
                    else
                    {
                        writer.WriteStartObject();
                        writer.WriteEndObject();
                    }
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>A new T filled from the JSON; default for empty text.</summary>
        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default : (T)result;
        }

        /// <summary>A new instance of <paramref name="type"/> filled from the JSON; null for empty text.</summary>
        public static object FromJson(string json, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            if (!IsObjectType(type))
            {
                throw new ArgumentException("JSON must represent an object type.");
            }
            object target = CreateInstance(type);
            Overwrite(json, target);
            return target;
        }

        /// <summary>Fills an existing object (a plain object, a component or a ScriptableObject) from the JSON.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            Overwrite(json, objectToOverwrite);
        }

        // ---------------------------------------------------------------- types and fields

        /// <summary>Whether a top-level object of this type can be written or read (a class or struct, not a collection).</summary>
        private static bool IsObjectType(Type type)
        {
            return !type.IsPrimitive && !type.IsEnum && !type.IsArray && !type.IsPointer && type != typeof(string)
                && !type.IsInterface && !typeof(Delegate).IsAssignableFrom(type) && !typeof(IEnumerable).IsAssignableFrom(type);
        }

        /// <summary>A struct of the engine's own, serializable whether or not it is marked.</summary>
        private static bool IsEngineStruct(Type type)
        {
            if (!type.IsValueType || type.IsPrimitive || type.IsEnum)
            {
                return false;
            }
            string space = type.Namespace;
            return type.Assembly == EngineAssembly || space == "UnityEngine" || (space != null && space.StartsWith("UnityEngine.", StringComparison.Ordinal));
        }

        /// <summary>A class or struct whose fields are written as a nested JSON object.</summary>
        private static bool IsCompound(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type.IsArray || type.IsPointer || type.IsByRef || type == typeof(string)
                || type.IsInterface || type.IsAbstract || type.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(type)
                || typeof(Object).IsAssignableFrom(type))
            {
                return false;
            }
            if (IsEngineStruct(type))
            {
                return true;
            }
            string space = type.Namespace;
            if (type.Assembly == typeof(object).Assembly || space == "System" || (space != null && space.StartsWith("System.", StringComparison.Ordinal)))
            {
                return false;
            }
#pragma warning disable SYSLIB0050 // the [Serializable] flag is what the engine's rules read
            return (type.Attributes & TypeAttributes.Serializable) != 0;
#pragma warning restore SYSLIB0050
        }

        private static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static Type ElementType(Type collectionType)
        {
            return collectionType.IsArray ? collectionType.GetElementType() : collectionType.GetGenericArguments()[0];
        }

        /// <summary>Whether a field of this type is written to JSON.</summary>
        private static bool IsJsonValueType(Type type)
        {
            return ValueTypeCache.GetOrAdd(type, t => IsJsonValueType(t, true));
        }

        private static bool IsJsonValueType(Type type, bool allowCollection)
        {
            if (type == typeof(IntPtr) || type == typeof(UIntPtr))
            {
                return false;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string))
            {
                return true;
            }
            if ((type.IsArray && type.GetArrayRank() == 1) || IsList(type))
            {
                return allowCollection && IsJsonValueType(ElementType(type), false);
            }
            return IsCompound(type);
        }

        /// <summary>Whether writing or reading this type nests a class (the depth limit applies).</summary>
        private static bool NestsClass(Type type)
        {
            if ((type.IsArray && type.GetArrayRank() == 1) || IsList(type))
            {
                type = ElementType(type);
            }
            return !type.IsValueType && IsCompound(type);
        }

        /// <summary>The serialized fields of a type, base class fields first; the engine's base classes add none.</summary>
        private static FieldInfo[] Fields(Type type)
        {
            return FieldCache.GetOrAdd(type, CollectFields);
        }

        private static FieldInfo[] CollectFields(Type type)
        {
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (t != type && t.Assembly == EngineAssembly)
                {
                    break;
                }
                chain.Add(t);
            }
            chain.Reverse();

            const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            List<FieldInfo> fields = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(Declared))
                {
                    if (field.IsLiteral || field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField), false)) && IsJsonValueType(field.FieldType))
                    {
                        fields.Add(field);
                    }
                }
            }

            // An engine struct that keeps its state in private fields (e.g. Rect) is written by those fields.
            if (fields.Count == 0 && IsEngineStruct(type))
            {
                foreach (FieldInfo field in type.GetFields(Declared))
                {
                    if (!field.IsLiteral && IsJsonValueType(field.FieldType))
                    {
                        fields.Add(field);
                    }
                }
            }
            return fields.ToArray();
        }

        /// <summary>A new instance by its parameterless constructor (private too), else uninitialised.</summary>
        private static object CreateInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (constructor != null)
            {
                try
                {
                    return constructor.Invoke(null);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        // ---------------------------------------------------------------- writing

        private static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            // No ISerializationCallbackReceiver callbacks run when writing here or when reading in
            // ReadObject, unlike Unity's JsonUtility, which calls OnBeforeSerialize and
            // OnAfterDeserialize on objects that implement that interface.
            writer.WriteStartObject();
            foreach (FieldInfo field in Fields(type))
            {
                if (depth + 1 >= MaxDepth && NestsClass(field.FieldType))
                {
                    continue;
                }
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.GetValue(obj), field.FieldType, depth);
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? string.Empty);
            }
            else if (type == typeof(bool))
            {
                writer.WriteBooleanValue((bool)value);
            }
            else if (type == typeof(float))
            {
                WriteFloat(writer, ((float)value).ToString("R", CultureInfo.InvariantCulture), float.IsFinite((float)value));
            }
            else if (type == typeof(double))
            {
                WriteFloat(writer, ((double)value).ToString("R", CultureInfo.InvariantCulture), double.IsFinite((double)value));
            }
            else if (type == typeof(char))
            {
                writer.WriteNumberValue((int)(char)value);
            }
            else if (type == typeof(ulong))
            {
                writer.WriteNumberValue((ulong)value);
            }
            else if (type.IsPrimitive)
            {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (type.IsEnum)
            {
                if (Enum.GetUnderlyingType(type) == typeof(ulong))
                {
                    writer.WriteNumberValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
            }
            else if (type.IsArray || IsList(type))
            {
                Type elementType = ElementType(type);
                writer.WriteStartArray();
                if (value != null)
                {
                    foreach (object element in (IEnumerable)value)
                    {
                        WriteValue(writer, element, elementType, depth);
                    }
                }
                writer.WriteEndArray();
            }
            else
            {
                // A null class is written as a fresh instance, as the engine's serializer cannot hold null there.
                object instance = value ?? CreateInstance(type);
                WriteObject(writer, instance, type, type.IsValueType ? depth : depth + 1);
            }
        }

        /// <summary>Writes a float as its shortest round-trip text ("1.0" for whole numbers); NaN and infinities as strings.</summary>
        private static void WriteFloat(Utf8JsonWriter writer, string text, bool finite)
        {
            if (!finite)
            {
                writer.WriteStringValue(text);
                return;
            }
            if (text.IndexOf('.') < 0 && text.IndexOf('E') < 0 && text.IndexOf('e') < 0)
            {
                text += ".0";
            }
            writer.WriteRawValue(text, true);
        }

        // ---------------------------------------------------------------- reading

        private static void Overwrite(string json, object target)
        {
            JsonDocumentOptions options = new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            };
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json, options);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException("JSON must represent an object type.");
                }
                ReadObject(document.RootElement, target, target.GetType(), 0);
            }
        }

        private static void ReadObject(JsonElement element, object target, Type type, int depth)
        {
            foreach (FieldInfo field in Fields(type))
            {
                JsonElement value;
                if (!element.TryGetProperty(field.Name, out value))
                {
                    continue;
                }
                if (depth + 1 >= MaxDepth && NestsClass(field.FieldType))
                {
                    continue;
                }
                object result;
                if (TryReadValue(value, field.FieldType, field.GetValue(target), depth, out result))
                {
                    field.SetValue(target, result);
                }
            }
        }

        /// <summary>Reads a value of the given type; false (the field is left as is) when the JSON does not fit.</summary>
        private static bool TryReadValue(JsonElement element, Type type, object current, int depth, out object result)
        {
            result = null;
            JsonValueKind kind = element.ValueKind;
            if (type == typeof(string))
            {
                if (kind != JsonValueKind.String)
                {
                    return false;
                }
                result = element.GetString();
                return true;
            }
            if (type == typeof(bool))
            {
                if (kind != JsonValueKind.True && kind != JsonValueKind.False)
                {
                    return false;
                }
                result = kind == JsonValueKind.True;
                return true;
            }
            if (type == typeof(float) || type == typeof(double))
            {
                string text = kind == JsonValueKind.Number ? element.GetRawText() : kind == JsonValueKind.String ? element.GetString() : null;
                if (text == null)
                {
                    return false;
                }
                if (type == typeof(float))
                {
                    float f;
                    if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                    {
                        return false;
                    }
                    result = f;
                }
                else
                {
                    double d;
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    {
                        return false;
                    }
                    result = d;
                }
                return true;
            }
            if (type.IsPrimitive || type.IsEnum)
            {
                return TryReadInteger(element, type, out result);
            }
            if (type.IsArray || IsList(type))
            {
                return TryReadCollection(element, type, depth, out result);
            }
            // A nested class or struct: filled in place when it exists, else a new instance.
            if (kind != JsonValueKind.Object)
            {
                return false;
            }
            object instance = current ?? CreateInstance(type);
            ReadObject(element, instance, type, type.IsValueType ? depth : depth + 1);
            result = instance;
            return true;
        }

        private static bool TryReadInteger(JsonElement element, Type type, out object result)
        {
            result = null;
            if (element.ValueKind != JsonValueKind.Number)
            {
                return false;
            }
            Type target = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            object number;
            long signed;
            ulong unsigned;
            double real;
            if (element.TryGetInt64(out signed))
            {
                number = signed;
            }
            else if (element.TryGetUInt64(out unsigned))
            {
                number = unsigned;
            }
            else if (element.TryGetDouble(out real))
            {
                number = Math.Truncate(real);
            }
            else
            {
                return false;
            }
            try
            {
                object converted = Convert.ChangeType(number, target, CultureInfo.InvariantCulture);
                result = type.IsEnum ? Enum.ToObject(type, converted) : converted;
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        private static bool TryReadCollection(JsonElement element, Type type, int depth, out object result)
        {
            result = null;
            if (element.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            Type elementType = ElementType(type);
            int childDepth = elementType.IsValueType ? depth : depth + 1;
            IList items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            foreach (JsonElement item in element.EnumerateArray())
            {
                object value;
                if (!TryReadValue(item, elementType, null, depth, out value))
                {
                    value = NestsClass(elementType) && childDepth < MaxDepth ? CreateInstance(elementType)
                        : elementType.IsValueType ? Activator.CreateInstance(elementType) : null;
                }
                items.Add(value);
            }
            if (type.IsArray)
            {
                Array array = Array.CreateInstance(elementType, items.Count);
                items.CopyTo(array, 0);
                result = array;
            }
            else
            {
                result = items;
            }
            return true;
        }
    }
}
