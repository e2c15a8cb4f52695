// Stand-in for the Unity engine (not Unity's code): UnityEngine.JsonUtility. System.Text.Json set up to serialize what
// Unity serializes: public instance fields and [SerializeField] private fields (not properties, not
// static/readonly/[NonSerialized] fields), matched by exact name. Absent keys keep the object's initial
// values; a JSON null read into a string gives "", into an array an empty array.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_Compact = CreateOptions(false);
        private static readonly JsonSerializerOptions s_Pretty = CreateOptions(true);

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_Pretty : s_Compact);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return JsonSerializer.Deserialize(json, type, s_Compact);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private static JsonSerializerOptions CreateOptions(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UnityFieldsOnly);
            return new JsonSerializerOptions
            {
                WriteIndented = indented,
                IncludeFields = true,
                TypeInfoResolver = resolver,
            };
        }

        private static void UnityFieldsOnly(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Kind != JsonTypeInfoKind.Object) return;
            typeInfo.Properties.Clear();
            for (var type = typeInfo.Type; type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // This test ignores the field's type, so this stub also reads and writes
                    // Dictionary fields and fields of classes without [Serializable], which
                    // Unity's serializer skips.
                    var serialized = (field.IsPublic || field.IsDefined(typeof(SerializeField), false))
                        && !field.IsInitOnly
                        && !field.IsDefined(typeof(NonSerializedAttribute), false);
                    if (!serialized) continue;
                    var property = typeInfo.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    var f = field;
                    property.Get = target => f.GetValue(target) ?? EmptyFor(f.FieldType);
                    property.Set = (target, value) => f.SetValue(target, value ?? EmptyFor(f.FieldType));
                    typeInfo.Properties.Add(property);
                }
            }
        }

        /// <summary>
        /// A null field of a class type stays null here, where Unity writes an instance with
        /// default values.
        /// </summary>
        private static object EmptyFor(Type type)
        {
            if (type == typeof(string)) return string.Empty;
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            return null;
        }
    }
}
