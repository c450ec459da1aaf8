/*
 * Turns two JSON texts, a cues table and an events table, into one Type05RawTables, throwing
 * Type05CueDataException with a path-like location on the first malformed value. Read parses the
 * cues root, checks the distance stops, then hands each cue to ReadCue, which hands each node to
 * ReadNode, which reads kind-specific props and envelope curves through ReadCurve. The events
 * table is then walked per clip, keeping only addon-used sound and catching events. The small
 * helpers Get, Obj, Arr, Str, Num, Int and Numbers type-check parser output and raise the errors.
 * Nothing is shared between calls except the distance stops, which must be read before any cue
 * because ReadCue checks gain counts against them.
 */
using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// The Type05 audio tables: cues.json is read into the native cue model, and the events
/// table is read per clip into sound events and gameplay events.
/// </summary>
internal static class Type05CueTables
{
    /// <summary>
    /// Reads both tables. Malformed data throws a <see cref="Type05CueDataException"/>.
    /// </summary>
    public static Type05RawTables Read(string cuesJson, string eventsJson)
    {
        // The cues root must parse to an object; Obj throws otherwise.
        Dictionary<string, object> cues = Obj(Type05JsonReader.Parse(cuesJson), "cues table");
        // DistanceStops is filled here first so the cue loop below can pass it to ReadCue.
        Type05RawTables read = new()
        {
            DistanceStops = Numbers(Get(cues, "distance_stops", "cues table"), "cues table distance_stops"),
            Cues = new List<Type05RawCue>(),
            Clips = new Dictionary<string, List<Type05RawSoundEvent>>(StringComparer.Ordinal),
            Gameplay = new Dictionary<string, List<Type05RawGameplayEvent>>(StringComparer.Ordinal),
        };
        // Each stop is compared with its predecessor, so equal neighbours pass: [0, 5, 5, 10] is
        // accepted, [0, 10, 5] throws at i = 2, and empty or one-stop arrays never enter the loop.
        for (int i = 1; i < read.DistanceStops.Length; i++)
        {
            if (read.DistanceStops[i] < read.DistanceStops[i - 1])
            {
                throw new Type05CueDataException("cues table distance_stops must not decrease.");
            }
        }

        // Cues are appended in the order the parsed object enumerates its keys.
        foreach (KeyValuePair<string, object> entry in Obj(Get(cues, "cues", "cues table"), "cues table cues"))
        {
            if (entry.Key.Length == 0)
            {
                throw new Type05CueDataException("cues table has a cue with an empty name.");
            }

            read.Cues.Add(ReadCue(entry.Key, entry.Value, read.DistanceStops));
        }

        // The events root must be an object holding a "clips" object whose values are arrays of
        // event objects.
        Dictionary<string, object> eventsCues = Obj(Get(Obj(Type05JsonReader.Parse(eventsJson), "events table"), "clips", "events table"), "events table clips");
        foreach (KeyValuePair<string, object> clip in eventsCues)
        {
            // The sound list is created for every clip, so Clips gets a key even when nothing
            // survives the filters. The gameplay list stays null until a catching event appears,
            // so Gameplay only holds clips that have one.
            List<Type05RawSoundEvent> list = new();
            List<Type05RawGameplayEvent> gameplay = null;
            string where = "events table clip '" + clip.Key + "'";
            foreach (object entryValue in Arr(clip.Value, where))
            {
                Dictionary<string, object> entry = Obj(entryValue, where + " event");

                // kind is the closed set of what a stamped cue means. Sound events and the
                // four catching kinds are read, and only when the addon uses them; any
                // other kind is skipped.
                if (!entry.TryGetValue("kind", out object rawKind)
                    || rawKind is not string kindText)
                {
                    // An entry without a string kind is skipped silently rather than treated as an
                    // error.
                    continue;
                }

                // None is returned both for "sound" and for unknown kinds; the test below keeps
                // "sound" and drops the rest.
                Type05CatchEffect effect = GameplayEffect(kindText);
                if (kindText != "sound" && effect == Type05CatchEffect.None)
                {
                    continue;
                }

                // Only a boolean true counts; a missing flag, false, or a string "true" all skip
                // the entry.
                bool usedByAddon = entry.TryGetValue("used_by_addon", out object rawUsedByAddon)
                    && rawUsedByAddon is true;
                if (!usedByAddon)
                {
                    continue;
                }

                // Catching events need only a time; cue, volume, pitch and side are never read for
                // them.
                if (effect != Type05CatchEffect.None)
                {
                    float time = (float)Num(Get(entry, "time", where), where + " time");
                    // The negated form also rejects NaN, since NaN >= 0 is false, and a double too
                    // large for float becomes infinity after the cast and is rejected too. For
                    // example, -0.5 throws and 1.25 passes.
                    if (!(time >= 0 && !float.IsInfinity(time)))
                    {
                        throw new Type05CueDataException(where + ", " + kindText + " event: the event time must be a number of seconds from 0.");
                    }

                    gameplay ??= new List<Type05RawGameplayEvent>();
                    gameplay.Add(new Type05RawGameplayEvent(time, effect));
                    continue;
                }

                // Sound events require cue, time, volume and pitch; side is optional.
                string cue = Str(Get(entry, "cue", where), where + " cue");
                float at = (float)Num(Get(entry, "time", where), where + " time");
                if (!(at >= 0 && !float.IsInfinity(at)))
                {
                    throw new Type05CueDataException(where + ", cue '" + cue + "': the event time must be a number of seconds from 0.");
                }

                Type05FootSide side = Type05FootSide.None;
                // A missing or null side leaves None; any string other than "l" or "r" throws.
                if (entry.TryGetValue("side", out object rawSide) && rawSide != null)
                {
                    string text = Str(rawSide, where + " side");
                    side = text == "l" ? Type05FootSide.Left
                        : text == "r" ? Type05FootSide.Right
                        : throw new Type05CueDataException(where + ", cue '" + cue + "': the side must be \"l\" or \"r\".");
                }

                // Volume and pitch are taken as given, with no range check.
                list.Add(new Type05RawSoundEvent(
                    at,
                    cue,
                    (float)Num(Get(entry, "volume", where), where + " volume"),
                    (float)Num(Get(entry, "pitch", where), where + " pitch"),
                    side));
            }

            read.Clips.Add(clip.Key, list);
            if (gameplay != null)
            {
                read.Gameplay.Add(clip.Key, gameplay);
            }
        }

        return read;
    }

    /// <summary>The four kinds a catching state authors; anything else means no cue.</summary>
    private static Type05CatchEffect GameplayEffect(string kind) => kind switch
    {
        "grab_pickup" => Type05CatchEffect.Pickup,
        "grab_throw" => Type05CatchEffect.Launch,
        "damage" => Type05CatchEffect.Damage,
        "release_victim" => Type05CatchEffect.Release,
        _ => Type05CatchEffect.None,
    };

    /// <summary>
    /// Builds one cue from its object: volume, max_distance, root and the node map are required,
    /// and distance_gains is optional.
    /// </summary>
    private static Type05RawCue ReadCue(string name, object value, double[] stops)
    {
        string where = "cue '" + name + "'";
        Dictionary<string, object> cue = Obj(value, where);
        Type05RawCue read = new()
        {
            Name = name,
            Volume = Num(Get(cue, "volume", where), where + " volume"),
            MaxDistance = Num(Get(cue, "max_distance", where), where + " max_distance"),
            Root = Int(Num(Get(cue, "root", where), where + " root"), where + " root"),
            Nodes = new SortedList<int, Type05RawNode>(),
        };

        // Zero and NaN both fail this test, so max_distance must be strictly positive.
        if (!(read.MaxDistance > 0))
        {
            throw new Type05CueDataException(where + ": max_distance must be above 0.");
        }

        // When present, there must be one gain per distance stop, e.g. four stops need four gains;
        // when absent or null, DistanceGains is not assigned here.
        if (cue.TryGetValue("distance_gains", out object gains) && gains != null)
        {
            double[] gainArray = Numbers(gains, where + " distance_gains");
            if (gainArray.Length != stops.Length)
            {
                throw new Type05CueDataException(where + ": distance_gains has " + gainArray.Length + " entries for " + stops.Length + " distance stops.");
            }

            read.DistanceGains = new float[gainArray.Length];
            for (int i = 0; i < gainArray.Length; i++)
            {
                read.DistanceGains[i] = (float)gainArray[i];
            }
        }

        // Node ids come from object keys parsed with NumberStyles.None, so only plain digits pass:
        // "07" reads as 7, while "-1" or " 3" throw. SortedList keeps nodes ordered by numeric id,
        // whatever the JSON order.
        foreach (KeyValuePair<string, object> entry in Obj(Get(cue, "nodes", where), where + " nodes"))
        {
            if (!int.TryParse(entry.Key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int id))
            {
                throw new Type05CueDataException(where + ": node id '" + entry.Key + "' is not a non-negative number.");
            }

            read.Nodes.Add(id, ReadNode(name, id, entry.Value));
        }

        return read;
    }

    private static Type05RawNode ReadNode(string cue, int id, object value)
    {
        string where = "cue '" + cue + "' node " + id;
        Dictionary<string, object> node = Obj(value, where);
        string type = Str(Get(node, "type", where), where + " type");
        Type05RawNode read = new() { Id = id };
        // Type names must match exactly, including case.
        read.Kind = type switch
        {
            "Mixer" => Type05NodeKind.Mixer,
            "Random" => Type05NodeKind.Random,
            "WavePlayer" => Type05NodeKind.WavePlayer,
            "Delay" => Type05NodeKind.Delay,
            "Modulator" => Type05NodeKind.Modulator,
            "Enveloper" => Type05NodeKind.Enveloper,
            "DistanceCrossFade" => Type05NodeKind.DistanceCrossFade,
            _ => throw new Type05CueDataException(where + ": unknown node type '" + type + "'."),
        };

        // Every node kind must carry a children array; each id goes through Int, which also lets
        // -1 through.
        double[] kids = Numbers(Get(node, "children", where), where + " children");
        read.Children = new int[kids.Length];
        for (int i = 0; i < kids.Length; i++)
        {
            read.Children[i] = Int(kids[i], where + " children");
        }

        // Missing or null props become an empty object, so kinds that read required props with Get
        // report them as missing.
        Dictionary<string, object> props = node.TryGetValue("props", out object rawProps) && rawProps != null
            ? Obj(rawProps, where + " props")
            : new Dictionary<string, object>();

        switch (read.Kind)
        {
            case Type05NodeKind.Mixer:
                // Mixer and Random get one value per child; see Fill for defaults and length
                // handling.
                read.Values = Fill(props, "InputVolume", read.Children.Length, where);
                break;
            case Type05NodeKind.Random:
                read.Values = Fill(props, "Weights", read.Children.Length, where);
                break;
            case Type05NodeKind.WavePlayer:
                // WavePlayer data lives under "wave", not under props.
                Dictionary<string, object> wave = Obj(Get(node, "wave", where), where + " wave");
                read.File = Str(Get(wave, "file", where + " wave"), where + " wave.file");
                if (read.File.Length == 0)
                {
                    throw new Type05CueDataException(where + ": wave.file is empty.");
                }

                read.Duration = (float)Num(Get(wave, "duration", where + " wave"), where + " wave.duration");
                // Negative durations and NaN fail this test; zero is allowed.
                if (!(read.Duration >= 0))
                {
                    throw new Type05CueDataException(where + ": wave.duration must be seconds from 0.");
                }

                break;
            case Type05NodeKind.Delay:
                read.Min = Num(Get(props, "DelayMin", where + " props"), where + " DelayMin");
                read.Max = Num(Get(props, "DelayMax", where + " props"), where + " DelayMax");
                break;
            case Type05NodeKind.Modulator:
                read.Min = Num(Get(props, "VolumeMin", where + " props"), where + " VolumeMin");
                read.Max = Num(Get(props, "VolumeMax", where + " props"), where + " VolumeMax");
                // Absent pitch bounds default to 0.95 and 1.05, but a present null value is
                // rejected by Num.
                read.PitchMin = props.TryGetValue("PitchMin", out object pitchMin) ? Num(pitchMin, where + " PitchMin") : 0.95;
                read.PitchMax = props.TryGetValue("PitchMax", out object pitchMax) ? Num(pitchMax, where + " PitchMax") : 1.05;
                break;
            case Type05NodeKind.Enveloper:
                // A missing curve becomes an empty curve rather than an error.
                read.VolumeCurve = ReadCurve(props, "VolumeCurve", where);
                read.PitchCurve = ReadCurve(props, "PitchCurve", where);
                break;
            case Type05NodeKind.DistanceCrossFade:
                // Exactly one fade entry is required per child, matched by index.
                List<object> fades = Arr(Get(props, "CrossFadeInput", where + " props"), where + " CrossFadeInput");
                if (fades.Count != read.Children.Length)
                {
                    throw new Type05CueDataException(where + ": CrossFadeInput has " + fades.Count + " entries for " + read.Children.Length + " children.");
                }

                read.Fades = new Type05CrossFade[fades.Count];
                for (int i = 0; i < fades.Count; i++)
                {
                    string fadeWhere = where + " CrossFadeInput[" + i + "]";
                    Dictionary<string, object> fade = Obj(fades[i], fadeWhere);
                    // The four distances are converted from centimetres to metres through
                    // Type05AudioRules; the volume is kept as written.
                    read.Fades[i] = new Type05CrossFade(
                        Type05AudioRules.CentimetresToMetres(Num(Get(fade, "FadeInDistanceStart", fadeWhere), fadeWhere + " FadeInDistanceStart")),
                        Type05AudioRules.CentimetresToMetres(Num(Get(fade, "FadeInDistanceEnd", fadeWhere), fadeWhere + " FadeInDistanceEnd")),
                        Type05AudioRules.CentimetresToMetres(Num(Get(fade, "FadeOutDistanceStart", fadeWhere), fadeWhere + " FadeOutDistanceStart")),
                        Type05AudioRules.CentimetresToMetres(Num(Get(fade, "FadeOutDistanceEnd", fadeWhere), fadeWhere + " FadeOutDistanceEnd")),
                        (float)Num(Get(fade, "Volume", fadeWhere), fadeWhere + " Volume"));
                }

                break;
        }

        return read;
    }

    /// <summary>Node values an editor never wrote default to one per index, not zero.</summary>
    private static double[] Fill(Dictionary<string, object> props, string key, int count, string where)
    {
        // With count 3, a stored [0.5] gives [0.5, 1, 1], and a stored [0.2, 0.3, 0.4, 0.5] gives
        // [0.2, 0.3, 0.4], since entries past count are ignored.
        double[] values = new double[count];
        Array.Fill(values, 1);
        if (props.TryGetValue(key, out object raw) && raw != null)
        {
            double[] array = Numbers(raw, where + " " + key);
            Array.Copy(array, values, Math.Min(array.Length, count));
        }

        return values;
    }

    private static Type05Curve ReadCurve(Dictionary<string, object> props, string key, string where)
    {
        // An absent or null curve yields an empty curve with no keys.
        if (!props.TryGetValue(key, out object raw) || raw == null)
        {
            return new Type05Curve(Array.Empty<Type05CurveKey>());
        }

        string curveWhere = where + " " + key;
        // The keys sit at props[key].EditorCurveData.Keys, and each level must have the expected
        // object or array shape.
        List<object> keys = Arr(Get(Obj(Get(Obj(raw, curveWhere), "EditorCurveData", curveWhere), curveWhere), "Keys", curveWhere + " EditorCurveData"), curveWhere + " Keys");
        Type05CurveKey[] read = new Type05CurveKey[keys.Count];
        for (int i = 0; i < keys.Count; i++)
        {
            string keyWhere = curveWhere + " key " + i;
            Dictionary<string, object> k = Obj(keys[i], keyWhere);
            string mode = Str(Get(k, "InterpMode", keyWhere), keyWhere + " InterpMode");
            // Only these three interpolation names are known; any other throws.
            Type05CurveMode interp = mode switch
            {
                "RCIM_Linear" => Type05CurveMode.Linear,
                "RCIM_Cubic" => Type05CurveMode.Cubic,
                "RCIM_Constant" => Type05CurveMode.Constant,
                _ => throw new Type05CueDataException(keyWhere + ": unknown InterpMode '" + mode + "'."),
            };

            read[i] = new Type05CurveKey(
                (float)Num(Get(k, "Time", keyWhere), keyWhere + " Time"),
                (float)Num(Get(k, "Value", keyWhere), keyWhere + " Value"),
                (float)Num(Get(k, "ArriveTangent", keyWhere), keyWhere + " ArriveTangent"),
                (float)Num(Get(k, "LeaveTangent", keyWhere), keyWhere + " LeaveTangent"),
                interp);
            // Equal neighbouring key times pass; only a strictly earlier time than the previous
            // key throws.
            if (i > 0 && read[i].Time < read[i - 1].Time)
            {
                throw new Type05CueDataException(keyWhere + ": key times must not decrease.");
            }
        }

        return new Type05Curve(read);
    }

    /// <summary>
    /// A missing key throws, but a key present with null returns null, which the type helpers then
    /// reject.
    /// </summary>
    private static object Get(Dictionary<string, object> o, string key, string where)
    {
        return o.TryGetValue(key, out object value) ? value : throw new Type05CueDataException(where + ": '" + key + "' is missing.");
    }

    private static Dictionary<string, object> Obj(object value, string what)
    {
        return value as Dictionary<string, object> ?? throw new Type05CueDataException(what + " must be an object.");
    }

    private static List<object> Arr(object value, string what)
    {
        return value as List<object> ?? throw new Type05CueDataException(what + " must be an array.");
    }

    private static string Str(object value, string what)
    {
        return value as string ?? throw new Type05CueDataException(what + " must be a string.");
    }

    /// <summary>
    /// Only a value boxed as double is accepted, so the parser's numbers must arrive as double; a
    /// null or any other boxed numeric type throws.
    /// </summary>
    private static double Num(object value, string what)
    {
        return value is double d ? d : throw new Type05CueDataException(what + " must be a number.");
    }

    private static int Int(double d, string what)
    {
        // Fractions, values below -1, values above int.MaxValue, NaN and both infinities all
        // throw. For example, 3.0 gives 3, 2.5 throws, and -1 passes.
        if (d != Math.Floor(d) || d < -1 || d > int.MaxValue)
        {
            throw new Type05CueDataException(what + " must be a whole number, got " + d.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
        }

        return (int)d;
    }

    /// <summary>
    /// Every element must be a number; the error names the failing index, e.g. "x[2] must be a
    /// number".
    /// </summary>
    private static double[] Numbers(object value, string what)
    {
        List<object> list = Arr(value, what);
        double[] read = new double[list.Count];
        for (int i = 0; i < read.Length; i++)
        {
            read[i] = Num(list[i], what + "[" + i + "]");
        }

        return read;
    }
}
