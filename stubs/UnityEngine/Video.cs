// Stand-in for Unity's VideoPlayer: no decoding. It prepares its url on a later frame when the
// source's head is an MP4 or WebM (otherwise errorReceived), takes the length from an MP4's mvhd
// box and the size from its tkhd box, advances time while playing and raises loopPointReached at
// the end.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }

    public enum VideoRenderMode { RenderTexture = 2, MaterialOverride }

    public enum VideoAspectRatio { FitHorizontally = 2, FitInside }

    public enum VideoAudioOutputMode { AudioSource = 1, Direct }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        // Local files are small test videos; a few MB from each end finds the boxes even when
        // the moov box was written last.
        const int LocalRead = 4 << 20;
        const int HttpRead = 256 << 10;
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public RenderTexture targetTexture { get; set; }
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount { get; set; }

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        readonly AudioSource[] _trackTarget = new AudioSource[64];

        /// <summary>
        /// EnableAudioTrack has an empty body in this stub and enabling or disabling a track
        /// changes nothing, unlike Unity, where it turns audio output for that track on or off.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => _trackTarget[trackIndex] = source;
        public AudioSource GetTargetAudioSource(ushort trackIndex) => _trackTarget[trackIndex];

        string _url = "";
        bool _prepared, _preparing, _playing, _playWhenPrepared;
        int _prepareFrame;
        Task<Head> _download;
        double _time;

        public double length { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        public bool isPrepared => _prepared;
        public bool isPlaying => _playing;

        public string url
        {
            get => _url;
            set
            {
                // Another source drops whatever was prepared for the old one.
                if (value == _url) return;
                Stop();
                _url = value ?? "";
            }
        }

        public double time
        {
            get => _time;
            set => _time = Math.Max(0, value);
        }

        public void Prepare()
        {
            if (_prepared || _preparing) return;
            _preparing = true;
            _prepareFrame = Time.frameCount;
            _download = null;
            if (Uri.TryCreate(_url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                _download = Task.Run(() => ReadHttp(uri));
        }

        public void Play()
        {
            if (!_prepared)
            {
                _playWhenPrepared = true;
                Prepare();
                return;
            }
            if (_playing) return;
            // Playing again after the end starts over, as the engine does.
            if (length > 0 && _time >= length) _time = 0;
            _playing = true;
            started?.Invoke(this);
        }

        public void Pause()
        {
            _playing = false;
            _playWhenPrepared = false;
        }

        public void Stop()
        {
            _playing = _playWhenPrepared = false;
            _prepared = _preparing = false;
            // A head still on its way is dropped with this.
            _download = null;
            _time = 0;
            length = 0;
            width = height = 0;
        }

        private void Update()
        {
            if (_preparing)
            {
                FinishPrepare();
                return;
            }
            if (!_playing) return;
            _time += Time.deltaTime;
            if (length > 0 && _time >= length)
            {
                // With isLooping the time goes back to zero without raising loopPointReached in
                // this stub, unlike Unity, which raises loopPointReached at each loop point as
                // well as at the end of a non-looping video.
                if (isLooping) _time = 0;
                else
                {
                    _time = length;
                    _playing = false;
                    loopPointReached?.Invoke(this);
                }
            }
        }

        // Runs once a frame while preparing: a local file on the frame after Prepare, a link
        // once its head has arrived.
        void FinishPrepare()
        {
            if (Time.frameCount <= _prepareFrame) return;
            Head head;
            if (_download != null)
            {
                if (!_download.IsCompleted) return;
                head = _download.Result;
            }
            else head = ReadLocal(_url);
            _preparing = false;
            _download = null;

            string error = head.Error ?? Inspect(head.Bytes);
            if (error != null)
            {
                _playWhenPrepared = false;
                errorReceived?.Invoke(this, error);
                return;
            }
            _prepared = true;
            prepareCompleted?.Invoke(this);
            // The handler may have paused or stopped the player in the meantime.
            if (_playWhenPrepared && _prepared)
            {
                _playWhenPrepared = false;
                Play();
            }
        }

        sealed record Head(byte[] Bytes, string Error);

        static Head ReadLocal(string url)
        {
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsFile)
                    return new Head(null, $"Unsupported url: {url}");
                using var f = File.OpenRead(uri.LocalPath);
                if (f.Length <= LocalRead * 2L) return new Head(ReadUpTo(f, (int)f.Length), null);
                var start = ReadUpTo(f, LocalRead);
                f.Seek(-LocalRead, SeekOrigin.End);
                var end = ReadUpTo(f, LocalRead);
                var both = new byte[start.Length + end.Length];
                start.CopyTo(both, 0);
                end.CopyTo(both, start.Length);
                return new Head(both, null);
            }
            catch (Exception e)
            {
                return new Head(null, $"Cannot read {url}: {e.Message}");
            }
        }

        static async Task<Head> ReadHttp(Uri uri)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, HttpRead - 1);
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                    return new Head(null, $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} for {uri}");
                // A server that ignores the range sends it all; only the head is read.
                using var s = await resp.Content.ReadAsStreamAsync();
                return new Head(ReadUpTo(s, HttpRead), null);
            }
            catch (Exception e)
            {
                return new Head(null, $"Cannot open {uri}: {e.Message}");
            }
        }

        static byte[] ReadUpTo(Stream s, int max)
        {
            var buf = new byte[max];
            int n = 0, got;
            while (n < max && (got = s.Read(buf, n, max - n)) > 0) n += got;
            Array.Resize(ref buf, n);
            return buf;
        }

        // Null when the bytes are a video; length and size are then set from them.
        string Inspect(byte[] b)
        {
            bool mp4 = b.Length >= 8 && b[4] == 'f' && b[5] == 't' && b[6] == 'y' && b[7] == 'p';
            bool webm = b.Length >= 4 && b[0] == 0x1A && b[1] == 0x45 && b[2] == 0xDF && b[3] == 0xA3;
            if (!mp4 && !webm) return $"Not an MP4 or WebM video: {_url}";

            length = 0;
            // A WebM file, or an MP4 without a tkhd box that has a nonzero size, reports this
            // fixed 1280 by 720 in this stub, unlike Unity, which reports the video's real width
            // and height.
            width = 1280;
            height = 720;
            if (!mp4) return null;

            int box = Find(b, "mvhd", 0) - 4;
            if (box >= 0 && box + 12 <= b.Length)
            {
                bool v1 = b[box + 8] == 1;
                if (box + (v1 ? 40 : 28) <= b.Length)
                {
                    ulong scale = U32(b, box + (v1 ? 28 : 20));
                    ulong dur = v1 ? ((ulong)U32(b, box + 32) << 32) | U32(b, box + 36) : U32(b, box + 24);
                    if (scale > 0) length = (double)dur / scale;
                }
            }
            // The first track with a picture: audio tracks have a zero size.
            for (int at = Find(b, "tkhd", 0); at >= 4; at = Find(b, "tkhd", at + 4))
            {
                box = at - 4;
                if (box + 12 > b.Length) break;
                int off = box + (b[box + 8] == 1 ? 96 : 84);
                if (off + 8 > b.Length) continue;
                uint w = U32(b, off) >> 16, h = U32(b, off + 4) >> 16;
                if (w == 0 || h == 0) continue;
                width = w;
                height = h;
                break;
            }
            return null;
        }

        static int Find(byte[] b, string tag, int from)
        {
            for (int i = Math.Max(from, 4); i + 4 <= b.Length; i++)
                if (b[i] == tag[0] && b[i + 1] == tag[1] && b[i + 2] == tag[2] && b[i + 3] == tag[3])
                    return i;
            return -1;
        }

        static uint U32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
    }
}
