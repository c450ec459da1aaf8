using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrataVex;

/// <summary>Both audio tables as read: the cue graphs and, per clip, its sound and gameplay events.</summary>
internal sealed class Type05RawTables
{
    public double[] DistanceStops;
    public List<Type05RawCue> Cues;
    public Dictionary<string, List<Type05RawSoundEvent>> Clips;
    public Dictionary<string, List<Type05RawGameplayEvent>> Gameplay;
}

/// <summary>One cue: its node graph from the root, its volume, range and distance gains.</summary>
internal sealed class Type05RawCue
{
    public string Name;
    public double Volume;
    public double MaxDistance;
    public int Root;
    public SortedList<int, Type05RawNode> Nodes;
    public float[] DistanceGains;
}

/// <summary>One node of a cue graph; only the fields of its kind are set.</summary>
internal sealed class Type05RawNode
{
    public int Id;
    public Type05NodeKind Kind;
    public int[] Children;
    public double[] Values;
    public string File;
    public float Duration;
    public double Min, Max, PitchMin, PitchMax;
    public Type05Curve VolumeCurve, PitchCurve;
    public Type05CrossFade[] Fades;
}

internal readonly record struct Type05RawSoundEvent(float Time, string Cue, float Volume, float Pitch, Type05FootSide Side);

internal readonly record struct Type05RawGameplayEvent(float Time, Type05CatchEffect Effect);

/// <summary>
/// A child's gain by listener distance in metres: it fades in over InStart..InEnd, holds, and
/// fades out over OutStart..OutEnd, scaled by Volume.
/// </summary>
internal readonly record struct Type05CrossFade(float InStart, float InEnd, float OutStart, float OutEnd, float Volume)
{
    public float Gain(float distance)
    {
        float fadeIn = distance >= InEnd ? 1f : distance <= InStart ? 0f : (distance - InStart) / (InEnd - InStart);
        float fadeOut = distance <= OutStart ? 1f : distance >= OutEnd ? 0f : (OutEnd - distance) / (OutEnd - OutStart);
        return fadeIn * fadeOut * Volume;
    }
}

internal readonly record struct Type05CurveKey(float Time, float Value, float ArriveTangent, float LeaveTangent, Type05CurveMode Mode);

/// <summary>A keyed curve: before the first key and after the last it holds their values.</summary>
internal sealed class Type05Curve(Type05CurveKey[] keys)
{
    public Type05CurveKey[] Keys { get; } = keys;

    public float Evaluate(float time)
    {
        if (Keys.Length == 0) return 1f;
        if (time <= Keys[0].Time) return Keys[0].Value;
        for (int i = 1; i < Keys.Length; i++)
        {
            Type05CurveKey a = Keys[i - 1], b = Keys[i];
            if (time > b.Time) continue;
            float span = b.Time - a.Time;
            if (a.Mode == Type05CurveMode.Constant || span <= 0f) return a.Value;
            float t = (time - a.Time) / span;
            if (a.Mode == Type05CurveMode.Linear) return a.Value + (b.Value - a.Value) * t;
            // Cubic: the Hermite segment through both keys with their tangents.
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.Value + (t3 - 2f * t2 + t) * span * a.LeaveTangent
                + (-2f * t3 + 3f * t2) * b.Value + (t3 - t2) * span * b.ArriveTangent;
        }
        return Keys[Keys.Length - 1].Value;
    }
}

/// <summary>Malformed cue or event data; the message names the table and field.</summary>
internal sealed class Type05CueDataException(string message) : Exception(message);

internal static class Type05AudioRules
{
    /// <summary>The tables measure distances in centimetres; for example 3500 is 35 m.</summary>
    public static float CentimetresToMetres(double centimetres) => (float)(centimetres / 100d);
}

/// <summary>
/// JSON to plain values: objects as Dictionary&lt;string, object&gt; in document order, arrays
/// as List&lt;object&gt;, numbers as double, and strings, booleans and null as themselves.
/// </summary>
internal static class Type05JsonReader
{
    public static object Parse(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json ?? string.Empty);
            return Value(document.RootElement);
        }
        catch (JsonException e)
        {
            throw new Type05CueDataException("not valid JSON: " + e.Message);
        }
    }

    private static object Value(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    if (!map.TryAdd(property.Name, Value(property.Value)))
                    {
                        throw new Type05CueDataException("key '" + property.Name + "' appears twice in one object.");
                    }
                }
                return map;
            case JsonValueKind.Array:
                var list = new List<object>();
                foreach (JsonElement item in element.EnumerateArray()) list.Add(Value(item));
                return list;
            case JsonValueKind.Number: return element.GetDouble();
            case JsonValueKind.String: return element.GetString();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }
}
