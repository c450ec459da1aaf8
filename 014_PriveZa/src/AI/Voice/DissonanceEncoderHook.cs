/*
 * Finds the encoder's microphone-input method through a caller-supplied type lookup, so no
 * compile-time reference to the voice library is needed. It tries the assembly-qualified name
 * first, then the bare name. It then scans the type's own instance methods for a void method of
 * the expected name taking an ArraySegment<float> and a WaveFormat. Failures return null with a
 * readable reason instead of throwing; on success the reason is null.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace PriveZa.AI.Voice;

/// <summary>
/// Locate Dissonance's encoder entry point by reflection, without adding a link-time
/// dependency on its assembly.
/// </summary>
internal static class DissonanceEncoderHook
{
    internal const string TypeName = "Dissonance.Audio.Capture.EncoderPipeline";
    internal const string AssemblyName = "DissonanceVoip";
    internal const string MethodName = "ReceiveMicrophoneData";
    internal const string WaveFormatTypeName = "WaveFormat";

    internal static MethodInfo? Resolve(Func<string, Type?> typeByName, out string? failure)
    {
        if (typeByName is null)
        {
            failure = "no type lookup was supplied";
            return null;
        }

        string? lookupError = null;
        // The bare-name lookup runs only if the qualified one returns null; lookupError keeps the
        // message of the last lookup that threw.
        var type = Lookup(typeByName, $"{TypeName}, {AssemblyName}", ref lookupError)
            ?? Lookup(typeByName, TypeName, ref lookupError);
        if (type is null)
        {
            failure = lookupError is null
                ? $"type {TypeName} not found"
                : $"type {TypeName} not found ({lookupError})";
            return null;
        }

        try
        {
            // DeclaredOnly leaves out inherited methods, so only the type's own overloads are
            // considered.
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                         BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!Matches(method)) continue;
                failure = null;
                return method;
            }
        }
        catch (Exception exception)
        {
            // Once the type is found another throw is unlikely, but the hook must remain non-fatal.
            failure = $"{TypeName}.{MethodName} could not be inspected ({exception.GetType().Name}: {exception.Message})";
            return null;
        }

        failure = $"{TypeName}.{MethodName}(ArraySegment<float>, WaveFormat) not found";
        return null;
    }

    /// <summary>
    /// Converts a throwing lookup into null and records the exception type and message.
    /// </summary>
    private static Type? Lookup(Func<string, Type?> typeByName, string name, ref string? lookupError)
    {
        try { return typeByName(name); }
        catch (Exception exception)
        {
            lookupError = $"{exception.GetType().Name}: {exception.Message}";
            return null;
        }
    }

    private static bool Matches(MethodInfo method)
    {
        // The second parameter is matched by simple type name only, so a WaveFormat type from any
        // namespace is accepted.
        if (method.Name != MethodName || method.ReturnType != typeof(void)) return false;
        var parameters = method.GetParameters();
        return parameters.Length == 2 &&
               parameters[0].ParameterType == typeof(ArraySegment<float>) &&
               parameters[1].ParameterType.Name == WaveFormatTypeName;
    }
}
