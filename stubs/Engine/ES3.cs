// Stand-in for Easy Save 3 (ES3): an in-memory store per location that keeps copies of the saved values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ES3
{
    public enum Location { File, Cache }

    /// <summary>
    /// Saves in both locations live only in memory for the life of the process, whereas ES3 writes
    /// File saves to a file on disk.
    /// </summary>
    static readonly Dictionary<Location, Dictionary<string, object>> stores = new Dictionary<Location, Dictionary<string, object>>();

    static Dictionary<string, object> Store(ES3Settings settings)
    {
        if (!stores.TryGetValue(settings.location, out var store)) stores[settings.location] = store = new Dictionary<string, object>();
        return store;
    }

    public static void Save<T>(string key, T value, ES3Settings settings) => Store(settings)[key] = Copy(value);

    public static T Load<T>(string key, T defaultValue, ES3Settings settings)
    {
        if (!Store(settings).TryGetValue(key, out var saved)) return defaultValue;
        var value = Copy(saved);
        return value is T || value == null ? (T)value : (T)Convert.ChangeType(value, typeof(T));
    }

    public static bool KeyExists(string key, ES3Settings settings) => Store(settings).ContainsKey(key);

    public static void LoadInto<T>(string key, T obj, ES3Settings settings) where T : class
    {
        if (!Store(settings).TryGetValue(key, out var saved)) throw new KeyNotFoundException($"Key \"{key}\" was not found in the save.");
        CopyFields(saved, obj);
    }

    // Saved fields: public and not [NonSerialized]; engine base classes keep their own state.
    static IEnumerable<FieldInfo> Fields(Type type)
    {
        for (; type != null && type != typeof(object) && type.Assembly != typeof(ES3).Assembly; type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (!field.IsNotSerialized && !field.IsInitOnly)
                    yield return field;
    }

    static void CopyFields(object from, object to)
    {
        foreach (var field in Fields(from.GetType()))
            if (field.DeclaringType.IsInstanceOfType(to)) field.SetValue(to, Copy(field.GetValue(from)));
    }

    // Plain values are copied; Unity objects are kept as references, as ES3 stores them by reference.
    static object Copy(object value)
    {
        if (value == null || value is string || value is UnityEngine.Object || value is Type || value is Delegate) return value;
        var type = value.GetType();
        if (type.IsValueType) return value;
        if (value is Array array)
        {
            var copy = Array.CreateInstance(type.GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i)), i);
            return copy;
        }
        var result = Activator.CreateInstance(type, true);
        if (value is IDictionary dictionary)
            foreach (DictionaryEntry entry in dictionary) ((IDictionary)result).Add(Copy(entry.Key), Copy(entry.Value));
        else if (value is IList list)
            foreach (var item in list) ((IList)result).Add(Copy(item));
        else CopyFields(value, result);
        return result;
    }
}

public class ES3Settings
{
    public ES3.Location location;
    public ES3Settings(ES3.Location location) => this.location = location;
}

namespace ES3Internal
{
    public class ES3Prefab : MonoBehaviour
    {
        public long prefabId;
    }
}
