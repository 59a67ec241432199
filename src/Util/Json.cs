using System;
using System.Collections.Generic;

namespace Skald.Util;

/// <summary>
/// Minimal JSON value model for the Discord webhook payloads: a small tree of
/// strings, numbers, booleans, arrays and objects. All numbers are held as double.
/// </summary>
internal sealed class JsonValue
{
    /// <summary>
    /// Only the field matching Type is filled. The getters return their fallback for a missing key,
    /// a non-object, or a mismatched type, so a number sent as a string reads as the fallback.
    /// </summary>
    public enum Kind { Null, Bool, Number, String, Array, Object }

    public Kind Type = Kind.Null;
    public bool Bool;
    /// <summary>
    /// A double holds whole numbers exactly only up to 2^53 (9007199254740992).
    /// </summary>
    public double Number;
    public string String;
    public List<JsonValue> Array;
    public Dictionary<string, JsonValue> Object;

    public static JsonValue NewObject() => new() { Type = Kind.Object, Object = new Dictionary<string, JsonValue>() };
    public static JsonValue NewArray() => new() { Type = Kind.Array, Array = new List<JsonValue>() };
    public static JsonValue Of(string s) => new() { Type = Kind.String, String = s };
    public static JsonValue Of(double d) => new() { Type = Kind.Number, Number = d };
    public static JsonValue Of(bool b) => new() { Type = Kind.Bool, Bool = b };

    public bool Has(string key) => Type == Kind.Object && Object.ContainsKey(key);

    public JsonValue Get(string key)
    {
        return Type == Kind.Object && Object.TryGetValue(key, out var v) ? v : null;
    }

    public string GetString(string key, string fallback = null)
    {
        var v = Get(key);
        return v != null && v.Type == Kind.String ? v.String : fallback;
    }

    public double GetNumber(string key, double fallback = 0)
    {
        var v = Get(key);
        return v != null && v.Type == Kind.Number ? v.Number : fallback;
    }

    public bool GetBool(string key, bool fallback = false)
    {
        var v = Get(key);
        return v != null && v.Type == Kind.Bool ? v.Bool : fallback;
    }

    /// <summary>
    /// Needs a value from NewObject, since Object is otherwise null and this throws. An existing
    /// key is overwritten.
    /// </summary>
    public void Set(string key, JsonValue value) => Object[key] = value;
    public void Add(JsonValue value) => Array.Add(value);
}

internal sealed class JsonException : Exception
{
    public JsonException(string message) : base(message) { }
}
