using System;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Reports when the loader destroys a plug-in's own object. The work that must outlive that
    /// object runs on a kept-alive PluginHost, and the warning says whether that work is active.
    /// </summary>
    internal sealed class PluginLifetime
    {
        private readonly string _hostName;
        private readonly string _activeDescription;
        private readonly string? _inactiveDescription;
        private readonly Action<string>? _warn;

        /// <param name="activeDescription">What stays active on the host once start-up finished.</param>
        /// <param name="inactiveDescription">What a destroyed plug-in leaves when start-up did not finish; null for "nothing".</param>
        internal PluginLifetime(string hostName, string activeDescription, string? inactiveDescription, Action<string>? warn)
        {
            _hostName = hostName;
            _activeDescription = activeDescription;
            _inactiveDescription = inactiveDescription;
            _warn = warn;
        }

        internal bool HostActivated { get; private set; }

        /// <summary>Start-up finished: the host now carries the plug-in's work.</summary>
        internal void MarkHostActivated() => HostActivated = true;

        internal void OnPluginDestroyed(int frame)
        {
            _warn?.Invoke(HostActivated
                ? $"[{_hostName}] Plug-in object destroyed at frame {frame}; {_activeDescription} on '{_hostName}'."
                : $"[{_hostName}] Plug-in object destroyed at frame {frame} before start-up finished; {_inactiveDescription ?? "nothing was registered"}.");
        }

        internal void OnHostDestroyed(int frame)
        {
            if (HostActivated) _warn?.Invoke($"[{_hostName}] Host object destroyed at frame {frame}; its coroutines and upkeep stop.");
        }
    }
}
