// Stand-in for the engine's video player (UnityEngine.Video): it keeps what is set on it and
// decodes nothing.
namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoTimeReference { Freerun, InternalTime, ExternalTime }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }

    public sealed class VideoClip : Object
    {
        public double length { get; set; }
        public ulong frameCount { get; set; }
        public double frameRate { get; set; }
        public uint width { get; set; }
        public uint height { get; set; }
        public ushort audioTrackCount { get; set; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler prepareCompleted;
        public event EventHandler seekCompleted;
        public event FrameReadyEventHandler frameReady;
        public event ErrorEventHandler errorReceived;
        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; }
        public bool waitForFirstFrame { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public VideoTimeReference timeReference { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public double externalReferenceTime { get; set; }
        public double time { get; set; }
        public bool canSetTime => false;
        public bool isPlaying { get; private set; }
        public string url { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPaused => !isPlaying && isPrepared;
        /// <summary>
        /// Always 0 here (and height too), while Unity gives the source's pixel size once it is
        /// prepared.
        /// </summary>
        public uint width => 0;
        public uint height => 0;
        public double length => clip != null ? clip.length : 0d;
        public ushort controlledAudioTrackCount { get; set; }
        public event EventHandler loopPointReached;
        /// <summary>
        /// Empty body: no audio is routed, unlike Unity, which sends the given audio track to the
        /// AudioSource.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }
        public void Pause() { isPlaying = false; }

        /// <summary>A clip, or a url naming a local file, prepares; anything else (there is no network) reports an error.</summary>
        public void Prepare()
        {
            string path = source != VideoSource.Url || url == null ? null
                : url.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase) ? new System.Uri(url).LocalPath
                : System.IO.Path.IsPathRooted(url) ? url : null;
            // Preparation ends inside this call, so prepareCompleted fires before Prepare returns;
            // Unity prepares asynchronously and raises it on a later frame.
            if (source == VideoSource.VideoClip ? clip != null : path != null && System.IO.File.Exists(path))
            {
                isPrepared = true;
                prepareCompleted?.Invoke(this);
            }
            else
            {
                errorReceived?.Invoke(this, $"Cannot read file or url: {url}");
            }
        }

        public void Play() { if (!isPrepared) Prepare(); isPlaying = isPrepared; }
        public void Stop() { isPlaying = false; isPrepared = false; time = 0d; }

        private void Update()
        {
            if (!isPlaying) return;
            // Time grows by Time.deltaTime whatever timeReference says, and a url source has
            // length 0 here, so loopPointReached never fires for it; Unity takes the length from
            // the url's media.
            time += Time.deltaTime;
            if (length > 0d && time >= length)
            {
                if (isLooping) time = 0d; else isPlaying = false;
                loopPointReached?.Invoke(this);
            }
        }
    }
}
