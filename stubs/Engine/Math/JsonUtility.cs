// Stand-in for the Unity engine (UnityEngine.JsonUtility): the engine's serialization rules over Newtonsoft.Json.
// Fields only (public, or non-public with [SerializeField]; not static, readonly or [NonSerialized]), never properties;
// fields are written by their declared type; null strings, arrays and [Serializable] objects are written as empty ones;
// on reading, fields missing from the JSON keep their value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
                return "";
            return WriteObject(obj, obj.GetType(), 0).ToString(prettyPrint ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (IsEngineObject(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = Activator.CreateInstance(type, true);
            // Malformed JSON throws Newtonsoft's JsonReaderException from JObject.Parse here,
            // where Unity's JsonUtility throws an ArgumentException reporting a JSON parse error;
            // the same holds for FromJsonOverwrite.
            ReadObject(obj, type, JObject.Parse(json));
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
                throw new ArgumentNullException(nameof(objectToOverwrite));
            if (!string.IsNullOrEmpty(json))
                ReadObject(objectToOverwrite, objectToOverwrite.GetType(), JObject.Parse(json));
        }

        static bool IsEngineObject(Type t)
        {
            for (; t != null; t = t.BaseType)
                if (t.FullName == "UnityEngine.Object")
                    return true;
            return false;
        }

        static bool IsEngineNamespace(Type t) => t.Namespace == "UnityEngine" || (t.Namespace ?? "").StartsWith("UnityEngine.");

        static bool IsListType(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsSerializable(Type t, bool allowCollection = true)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum)
                return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsArray)
                return allowCollection && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), false);
            if (IsListType(t))
                return allowCollection && IsSerializable(t.GetGenericArguments()[0], false);
            if (IsEngineObject(t) || t.IsAbstract || t.IsInterface || t.ContainsGenericParameters)
                return false;
            var ns = t.Namespace ?? "";
            return t.IsSerializable && ns != "System" && !ns.StartsWith("System.");
        }

        // Serialized fields of a type, base classes first; the engine's own classes contribute none.
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            bool engineStruct = type.IsValueType && IsEngineNamespace(type);
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (!t.IsValueType && IsEngineNamespace(t))
                    break;
                chain.Insert(0, t);
            }
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !IsSerializable(f.FieldType))
                        continue;
                    if (engineStruct || f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                        yield return f;
                }
        }

        static JObject WriteObject(object obj, Type type, int depth)
        {
            var o = new JObject();
            foreach (var f in Fields(type))
            {
                var v = WriteValue(f.GetValue(obj), f.FieldType, depth + 1);
                if (v != null)
                    o[f.Name] = v;
            }
            return o;
        }

        static JToken WriteValue(object v, Type t, int depth)
        {
            if (t == typeof(string))
                return new JValue((string)v ?? "");
            if (t.IsEnum)
                return new JValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            if (t == typeof(char))
                return new JValue((int)(char)v);
            if (t.IsPrimitive)
                return new JValue(v);
            if (t.IsArray || IsListType(t))
            {
                var elem = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var a = new JArray();
                if (v != null)
                    foreach (var item in (IEnumerable)v)
                        a.Add(WriteValue(item, elem, depth) ?? new JObject());
                return a;
            }
            if (depth > MaxDepth)
                return null;
            if (v == null)
            {
                if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                    return new JObject();
                v = Activator.CreateInstance(t, true);
            }
            return WriteObject(v, t, depth);
        }

        static void ReadObject(object obj, Type type, JObject json)
        {
            foreach (var f in Fields(type))
                if (json.TryGetValue(f.Name, out var tok))
                    f.SetValue(obj, ReadValue(tok, f.FieldType, f.GetValue(obj)));
        }

        static object ReadValue(JToken tok, Type t, object existing)
        {
            if (tok.Type == JTokenType.Null || tok.Type == JTokenType.Undefined)
                return existing;
            if (t == typeof(string))
                return tok is JValue sv ? Convert.ToString(sv.Value, CultureInfo.InvariantCulture) : existing;
            if (t.IsEnum)
                return tok.Type == JTokenType.String ? Enum.Parse(t, (string)tok) : Enum.ToObject(t, (long)tok);
            if (t == typeof(char))
                return tok.Type == JTokenType.String ? ((string)tok).FirstOrDefault() : (char)(int)tok;
            if (t.IsPrimitive)
                return tok is JValue ? tok.ToObject(t) : existing;
            if (t.IsArray || IsListType(t))
            {
                if (!(tok is JArray arr))
                    return existing;
                var elem = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = arr.Select(x => ReadValue(x, elem, elem.IsValueType ? Activator.CreateInstance(elem) : null)).ToList();
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(elem, items.Count);
                    for (int i = 0; i < items.Count; i++)
                        a.SetValue(items[i], i);
                    return a;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items)
                    list.Add(item);
                return list;
            }
            if (!(tok is JObject jo))
                return existing;
            object target = existing ?? Activator.CreateInstance(t, true);
            ReadObject(target, t, jo);
            return target;
        }
    }
}
