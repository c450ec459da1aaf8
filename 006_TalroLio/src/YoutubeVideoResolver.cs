using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace TalroLio
{
    /// <summary>
    /// Works out a playable stream address for a YouTube link from its watch page, once per link:
    /// every later call for the same link gets the same task. A link that cannot be resolved
    /// faults its task, and the caller shows static instead.
    /// </summary>
    internal static class YoutubeVideoResolver
    {
        private static readonly Regex VideoId = new Regex(
            @"^https?://(?:www\.|m\.)?(?:youtube\.com/(?:watch\?(?:[^#]*&)?v=|shorts/|embed/)|youtu\.be/)([A-Za-z0-9_-]{11})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // A progressive (video and audio in one) mp4 format with a plain address.
        private static readonly Regex StreamUrl = new Regex(
            "\"url\":\"(https:[^\"]+)\"[^{}]*\"mimeType\":\"video/mp4",
            RegexOptions.CultureInvariant);

        private static readonly Dictionary<string, Task<YoutubeVideoStreams>> Resolutions = new Dictionary<string, Task<YoutubeVideoStreams>>(StringComparer.Ordinal);

        internal static bool IsYoutubeUrl(string url)
        {
            return !string.IsNullOrWhiteSpace(url) && VideoId.IsMatch(url.Trim());
        }

        internal static Task<YoutubeVideoStreams> ResolveAsync(string url)
        {
            lock (Resolutions)
            {
                if (!Resolutions.TryGetValue(url, out Task<YoutubeVideoStreams> task))
                {
                    task = ResolveUncached(url);
                    Resolutions[url] = task;
                }

                return task;
            }
        }

        /// <summary>
        /// Streams play from their address and the resolver keeps no files, so there is never a
        /// file of its own to pin.
        /// </summary>
        internal static bool AcquireVideoLease(string path)
        {
            return false;
        }

        internal static void ReleaseVideoLease(string path)
        {
        }

        private static async Task<YoutubeVideoStreams> ResolveUncached(string url)
        {
            Match id = VideoId.Match(url.Trim());
            if (!id.Success)
            {
                throw new ArgumentException($"Not a YouTube link: {url}");
            }

            using UnityWebRequest request = UnityWebRequest.Get("https://www.youtube.com/watch?v=" + id.Groups[1].Value);
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                throw new InvalidOperationException($"Could not load the watch page of {url}: {request.error}");
            }

            Match stream = StreamUrl.Match(request.downloadHandler.text ?? string.Empty);
            if (!stream.Success)
            {
                throw new InvalidOperationException($"No playable stream found for {url}.");
            }

            return new YoutubeVideoStreams { VideoUrl = Regex.Unescape(stream.Groups[1].Value) };
        }
    }
}
