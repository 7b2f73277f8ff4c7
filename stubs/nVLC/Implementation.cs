// Stands in for nVLC's implementation (the libVLC .NET wrapper FreeFlowCamera and MP3Player use):
// the factory, players, media and memory renderer, handing on to LibVLCSharp 3.8.5 over Debian's
// libvlc. A machine without a sound device or display still plays to the end: an audio
// player's sound goes to libvlc's memory output at its own pace, a video player's to the dummy output.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Declarations;
using Declarations.Media;
using Declarations.Players;
using Vlc = LibVLCSharp.Shared;

namespace Implementation
{
    public class MediaPlayerFactory : IMediaPlayerFactory
    {
        static readonly object s_initLock = new object();
        static bool s_initialized;

        readonly Vlc.LibVLC m_libVlc;

        /// <param name="findLibvlc">Loads libvlc before the first use; on Linux LibVLCSharp takes it from
        /// the system's library path (Debian's libvlc.so).</param>
        public MediaPlayerFactory(bool findLibvlc)
        {
            lock (s_initLock)
            {
                if (findLibvlc && !s_initialized)
                {
                    Vlc.Core.Initialize();
                    s_initialized = true;
                }
            }
            m_libVlc = new Vlc.LibVLC("--aout=adummy", "--vout=dummy", "--no-xlib", "--quiet");
        }

        public T CreatePlayer<T>() where T : IPlayer
        {
            if (typeof(T) == typeof(IVideoPlayer))
                return (T)(IPlayer)new VideoPlayer(m_libVlc);
            if (typeof(T) == typeof(IAudioPlayer))
                return (T)(IPlayer)new AudioPlayer(m_libVlc);
            throw new NotSupportedException(typeof(T).Name);
        }

        /// <summary>An input naming its scheme ("rtsp://...") is a location, any other a file path.</summary>
        public T CreateMedia<T>(string input, params string[] options) where T : IMedia
        {
            Vlc.FromType from = input.Contains("://") ? Vlc.FromType.FromLocation : Vlc.FromType.FromPath;
            string[] given = (options ?? new string[0]).Where(o => !string.IsNullOrEmpty(o)).ToArray();
            return (T)(IMedia)new BasicMedia(new Vlc.Media(m_libVlc, input, from, given));
        }

        public void Dispose()
        {
            m_libVlc.Dispose();
        }
    }

    class BasicMedia : IMediaFromFile
    {
        public BasicMedia(Vlc.Media media)
        {
            Media = media;
        }

        public Vlc.Media Media { get; }

        public void Parse(bool aSync)
        {
            var parsing = Media.Parse(Vlc.MediaParseOptions.ParseLocal);
            if (!aSync)
                parsing.Wait();
        }

        public void Dispose()
        {
            Media.Dispose();
        }
    }

    class BasePlayer : IPlayer
    {
        protected readonly Vlc.MediaPlayer m_player;

        public BasePlayer(Vlc.LibVLC libVlc)
        {
            m_player = new Vlc.MediaPlayer(libVlc);
        }

        public void Open(IMedia media)
        {
            m_player.Media = ((BasicMedia)media).Media;
        }

        public void Play()
        {
            m_player.Play();
        }

        public void Stop()
        {
            m_player.Stop();
        }

        public bool IsPlaying => m_player.IsPlaying;

        public virtual void Dispose()
        {
            m_player.Dispose();
        }
    }

    /// <summary>
    /// Sound goes to libvlc's memory output, where each block is held for as long as it sounds, as a
    /// sound device would (libvlc's dummy output would end a sound in a fraction of its length).
    /// </summary>
    class AudioPlayer : BasePlayer, IAudioPlayer, IMediaPlayerEvents
    {
        const uint Rate = 44100;
        readonly Vlc.MediaPlayer.LibVLCAudioPlayCb m_play;

        public AudioPlayer(Vlc.LibVLC libVlc) : base(libVlc)
        {
            m_play = (data, samples, count, pts) => System.Threading.Thread.Sleep((int)(count * 1000L / Rate));
            m_player.SetAudioFormat("S16N", Rate, 2);
            m_player.SetAudioCallbacks(m_play, null, null, null, null);
            m_player.EndReached += (sender, args) => MediaEnded?.Invoke(this, EventArgs.Empty);
            m_player.EncounteredError += (sender, args) => PlayerEncounteredError?.Invoke(this, EventArgs.Empty);
        }

        public IMediaPlayerEvents Events => this;

        public event EventHandler MediaEnded;

        public event EventHandler PlayerEncounteredError;
    }

    class VideoPlayer : BasePlayer, IVideoPlayer
    {
        readonly MemoryRenderer m_renderer;

        public VideoPlayer(Vlc.LibVLC libVlc) : base(libVlc)
        {
            m_renderer = new MemoryRenderer(m_player);
        }

        public bool Mute
        {
            set { m_player.Mute = value; }
        }

        public IMemoryRenderer CustomRenderer => m_renderer;

        public override void Dispose()
        {
            base.Dispose();
            m_renderer.Free();
        }
    }

    /// <summary>
    /// libvlc decodes each frame into one unmanaged buffer of the format set (lock callback); on
    /// display the buffer is copied as the latest frame, from which CurrentFrame makes a Bitmap.
    /// </summary>
    class MemoryRenderer : IMemoryRenderer
    {
        readonly Vlc.MediaPlayer m_player;
        // Kept as fields so the collector does not take the delegates libvlc calls.
        readonly Vlc.MediaPlayer.LibVLCVideoLockCb m_lock;
        readonly Vlc.MediaPlayer.LibVLCVideoDisplayCb m_display;
        BitmapFormat m_format;
        IntPtr m_buffer = IntPtr.Zero;
        byte[] m_frame;

        public MemoryRenderer(Vlc.MediaPlayer player)
        {
            m_player = player;
            m_lock = Lock;
            m_display = Display;
        }

        public void SetFormat(BitmapFormat format)
        {
            lock (this)
            {
                Free();
                m_format = format;
                m_buffer = Marshal.AllocHGlobal(format.Pitch * format.Height);
                m_frame = null;
            }
            m_player.SetVideoFormat(format.Chroma.ToString(), (uint)format.Width, (uint)format.Height, (uint)format.Pitch);
            m_player.SetVideoCallbacks(m_lock, null, m_display);
        }

        /// <summary>Frees the frame buffer once libvlc no longer writes into it.</summary>
        public void Free()
        {
            lock (this)
            {
                if (m_buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(m_buffer);
                m_buffer = IntPtr.Zero;
            }
        }

        IntPtr Lock(IntPtr opaque, IntPtr planes)
        {
            Marshal.WriteIntPtr(planes, m_buffer);
            return IntPtr.Zero;
        }

        void Display(IntPtr opaque, IntPtr picture)
        {
            lock (this)
            {
                byte[] frame = new byte[m_format.Pitch * m_format.Height];
                Marshal.Copy(m_buffer, frame, 0, frame.Length);
                m_frame = frame;
            }
        }

        public Bitmap CurrentFrame
        {
            get
            {
                lock (this)
                {
                    if (m_frame == null)
                        return null;
                    var bmp = new Bitmap(m_format.Width, m_format.Height, PixelFormat.Format32bppRgb);
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, m_format.Width, m_format.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    for (int y = 0; y < m_format.Height; y++)
                        Marshal.Copy(m_frame, y * m_format.Pitch, data.Scan0 + y * data.Stride, m_format.Pitch);
                    bmp.UnlockBits(data);
                    return bmp;
                }
            }
        }
    }
}
