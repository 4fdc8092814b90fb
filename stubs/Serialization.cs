// Stand-in for Unity's serialization (UnityEngine, UnityEngine.Serialization): the serialized fields of an
// object, copied by Instantiate and read from the JSON assets under Resources/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) => this.oldName = oldName;
        public string oldName { get; }
    }
}

namespace UnityEngine
{
    internal static class Serializer
    {
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Public fields and [SerializeField] ones, base classes first, as Unity serializes them.</summary>
        internal static FieldInfo[] Fields(Type type)
        {
            if (_fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            if (type.BaseType != null && type.BaseType != typeof(object) && type.BaseType != typeof(ValueType))
                list.AddRange(Fields(type.BaseType));
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!field.IsDefined(typeof(NonSerializedAttribute)) && !field.IsInitOnly
                    && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                    list.Add(field);
            return _fields[type] = list.ToArray();
        }

        /// <summary>Copies serialized fields; references to objects in map go to their copies.</summary>
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in Fields(from.GetType()))
                field.SetValue(to, Copy(field.GetValue(from), field.FieldType, map));
        }

        private static object Copy(object value, Type type, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            if (value is Object obj) return map.TryGetValue(obj, out Object twin) ? twin : obj;
            if (value is string || type.IsPrimitive || type.IsEnum) return value;
            if (value is Array array)
            {
                Type element = type.GetElementType();
                var copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), element, map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                Type element = type.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(Copy(item, element, map));
                return copy;
            }
            // Any other class or struct is copied field by field with no check for [Serializable],
            // unlike Unity's Instantiate, which leaves fields of non-serializable types out of the
            // copy.
            object result = New(type);
            CopyFields(value, result, map);
            return result;
        }

        private static object New(Type type) =>
            type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null
                ? RuntimeHelpers.GetUninitializedObject(type)
                : Activator.CreateInstance(type, true);

        /// <summary>Fills target's serialized fields from a JSON object, under a field's name or a former one.</summary>
        internal static void Read(object target, JsonElement json)
        {
            foreach (FieldInfo field in Fields(target.GetType()))
            {
                var names = new[] { field.Name }.Concat(field.GetCustomAttributes<Serialization.FormerlySerializedAsAttribute>().Select(a => a.oldName));
                foreach (string name in names)
                    if (json.TryGetProperty(name, out JsonElement value))
                    {
                        field.SetValue(target, Value(value, field.FieldType, field.GetValue(target)));
                        break;
                    }
            }
        }

        private static object Value(JsonElement json, Type type, object current)
        {
            if (json.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return json.GetString();
            if (type == typeof(int)) return json.GetInt32();
            if (type == typeof(float)) return json.GetSingle();
            if (type == typeof(bool)) return json.GetBoolean();
            if (type.IsEnum)
                return json.ValueKind == JsonValueKind.String ? Enum.Parse(type, json.GetString()) : Enum.ToObject(type, json.GetInt32());
            if (typeof(Object).IsAssignableFrom(type)) return Resources.Load(json.GetString(), type);
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                var items = json.EnumerateArray().Select(item => Value(item, element, null)).ToArray();
                var array = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(items[i], i);
                return array;
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (JsonElement item in json.EnumerateArray()) list.Add(Value(item, type.GetGenericArguments()[0], null));
                return list;
            }
            object result = current ?? New(type);
            Read(result, json);
            return result;
        }
    }

    /// <summary>Loads assets from Resources/PATH.json beside the program, each path once.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

        /// <summary>The folder that holds the assets; the program's own Resources/ unless set.</summary>
        public static string Folder { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            string key = Folder + "|" + path;
            if (_loaded.TryGetValue(key, out Object asset)) return asset;
            string file = System.IO.Path.Combine(Folder, path + ".json");
            // A type that is not a ScriptableObject gives a blank placeholder named after the
            // path, whether or not anything lies there, unlike Unity, whose Resources.Load returns
            // null where no asset is found.
            if (!typeof(ScriptableObject).IsAssignableFrom(type))
                asset = Placeholder(path, type);
            else if (!System.IO.File.Exists(file))
                return null;
            else
            {
                asset = (Object)Activator.CreateInstance(type, true);
                asset.name = System.IO.Path.GetFileName(path);
                _loaded[key] = asset;
                using (JsonDocument document = JsonDocument.Parse(System.IO.File.ReadAllText(file)))
                    Serializer.Read(asset, document.RootElement);
                (asset as ISerializationCallbackReceiver)?.OnAfterDeserialize();
                LifeCycle.Call(asset, "OnEnable");
            }
            return _loaded[key] = asset;
        }

        /// <summary>Missing art: a blank, readable, fully opaque placeholder of the name given.</summary>
        private static Object Placeholder(string path, Type type)
        {
            string name = System.IO.Path.GetFileName(path);
            if (type == typeof(Sprite)) return Sprite.Blank(name);
            var asset = (Object)Activator.CreateInstance(type == typeof(Texture) ? typeof(Texture2D) : type, true);
            asset.name = name;
            return asset;
        }
    }
}
