// Stand-in for Unity's UnityEngine.Input, Screen, Resources and JsonUtility. Input and Screen are set by the
// host; JsonUtility goes through Newtonsoft.Json with Unity's rules (public and [SerializeField] fields, no
// properties, [NonSerialized] skipped, nested classes need [Serializable], null strings and lists written as
// "" and [], pretty print indented by 4).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Input
    {
        /// <summary>
        /// Here the host can set the position and it stays until changed, while Unity's
        /// Input.mousePosition is read-only and follows the real pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; }

        // The wheel movement of this frame; it goes back to zero after the frame.
        public static Vector2 mouseScrollDelta { get; set; }

        public static void ResetInputAxes()
        {
            mouseScrollDelta = Vector2.zero;
        }

        internal static void EndFrame()
        {
            mouseScrollDelta = Vector2.zero;
        }

        internal static void ResetState()
        {
            mousePosition = Vector3.zero;
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height start at 1920 by 1080 and the host can set them, while in Unity both
        /// are read-only and report the actual screen or window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Object.s_All)
            {
                if (o is T t && !o.m_Destroyed)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            Converters = { new RectConverter() },
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            StringWriter sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (JsonTextWriter w = new JsonTextWriter(sw))
            {
                w.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                w.Indentation = 4;
                JsonSerializer.Create(s_Settings).Serialize(w, obj);
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default;
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(json, s_Settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            try
            {
                JsonConvert.PopulateObject(json, objectToOverwrite, s_Settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                List<JsonProperty> props = new List<JsonProperty>();
                List<Type> chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    chain.Insert(0, t);
                }
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!IsSerializedField(f))
                        {
                            continue;
                        }
                        JsonProperty p = CreateProperty(f, memberSerialization);
                        p.Readable = true;
                        p.Writable = true;
                        p.ValueProvider = new UnityValueProvider(f);
                        props.Add(p);
                    }
                }
                return props;
            }

            private static bool IsSerializedField(FieldInfo f)
            {
                if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
                {
                    return false;
                }
                if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                {
                    return false;
                }
                return IsSerializableType(f.FieldType);
            }

            private static bool IsSerializableType(Type t)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string))
                {
                    return true;
                }
                // This stub drops fields that hold UnityEngine.Object references from the JSON,
                // while Unity's ToJson writes such a reference as an instance id.
                if (typeof(Object).IsAssignableFrom(t))
                {
                    return false;
                }
                if (t.IsArray)
                {
                    return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
                }
                if (t.IsGenericType)
                {
                    return t.GetGenericTypeDefinition() == typeof(List<>) && IsSerializableType(t.GetGenericArguments()[0]);
                }
                if (t.IsValueType && t.Assembly == typeof(Object).Assembly)
                {
                    return true;
                }
                return !t.IsAbstract && t.Assembly != typeof(object).Assembly && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
            }
        }

        // Writes null strings as "", null arrays/lists as empty ones and a null [Serializable] class as a new instance
        // (Unity's serializer has no null for them; a class that contains itself stays null instead of recursing).
        private sealed class UnityValueProvider : IValueProvider
        {
            private readonly FieldInfo m_Field;

            public UnityValueProvider(FieldInfo field)
            {
                m_Field = field;
            }

            public object GetValue(object target)
            {
                object v = m_Field.GetValue(target);
                if (v != null)
                {
                    return v;
                }
                Type t = m_Field.FieldType;
                if (t == typeof(string))
                {
                    return "";
                }
                if (t.IsArray)
                {
                    return Array.CreateInstance(t.GetElementType(), 0);
                }
                if (typeof(IList).IsAssignableFrom(t) || !ContainsItself(t, t, new HashSet<Type>()))
                {
                    return Activator.CreateInstance(t, true);
                }
                return null;
            }

            private static bool ContainsItself(Type root, Type t, HashSet<Type> seen)
            {
                if (!seen.Add(t))
                {
                    return false;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    Type ft = f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType;
                    if (ft == root || (!ft.IsPrimitive && !ft.IsEnum && ft.IsClass && ft != typeof(string) && ContainsItself(root, ft, seen)))
                    {
                        return true;
                    }
                }
                return false;
            }

            public void SetValue(object target, object value)
            {
                m_Field.SetValue(target, value);
            }
        }

        // Rect is written as Unity writes it: {"serializedVersion":"2","x":..,"y":..,"width":..,"height":..}.
        private sealed class RectConverter : JsonConverter<Rect>
        {
            public override void WriteJson(JsonWriter writer, Rect value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("serializedVersion");
                writer.WriteValue("2");
                writer.WritePropertyName("x");
                writer.WriteValue(value.x);
                writer.WritePropertyName("y");
                writer.WriteValue(value.y);
                writer.WritePropertyName("width");
                writer.WriteValue(value.width);
                writer.WritePropertyName("height");
                writer.WriteValue(value.height);
                writer.WriteEndObject();
            }

            public override Rect ReadJson(JsonReader reader, Type objectType, Rect existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return existingValue;
                }
                Newtonsoft.Json.Linq.JObject o = Newtonsoft.Json.Linq.JObject.Load(reader);
                Rect r = existingValue;
                r.x = (float?)o["x"] ?? r.x;
                r.y = (float?)o["y"] ?? r.y;
                r.width = (float?)o["width"] ?? r.width;
                r.height = (float?)o["height"] ?? r.height;
                return r;
            }
        }
    }
}
