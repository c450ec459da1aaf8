/*
 * Declares a sealed class that holds a single video URL string.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;

namespace TalroLio;

internal sealed class YoutubeVideoStreams
{
    /// <summary>
    /// Defaults to null until a caller assigns it.
    /// </summary>
    internal string VideoUrl;
}
