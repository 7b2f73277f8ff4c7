// Stands in for the declarations of nVLC, the libVLC .NET wrapper that FreeFlowCamera and MP3Player
// use (no registry serves it): only the members they call. Implementation.cs hands them on to
// LibVLCSharp over Debian's libvlc.
using System;
using System.Drawing;
using Declarations.Media;
using Declarations.Players;

namespace Declarations
{
    public interface IMediaPlayerFactory : IDisposable
    {
        T CreatePlayer<T>() where T : IPlayer;
        T CreateMedia<T>(string input, params string[] options) where T : IMedia;
    }

    public enum ChromaType
    {
        RV32
    }

    public class BitmapFormat
    {
        public BitmapFormat(int width, int height, ChromaType chroma)
        {
            Width = width;
            Height = height;
            Chroma = chroma;
        }

        public int Width { get; }
        public int Height { get; }
        public ChromaType Chroma { get; }
        /// <summary>Bytes of one row: 4 a pixel for RV32.</summary>
        public int Pitch => Width * 4;
    }

    /// <summary>A video output into memory; CurrentFrame is the latest frame, null before the first.</summary>
    public interface IMemoryRenderer
    {
        void SetFormat(BitmapFormat format);
        Bitmap CurrentFrame { get; }
    }
}

namespace Declarations.Media
{
    public interface IMedia : IDisposable
    {
        /// <summary>Reads the media's metadata; aSync returns at once.</summary>
        void Parse(bool aSync);
    }

    public interface IMediaFromFile : IMedia
    {
    }
}

namespace Declarations.Players
{
    public interface IPlayer : IDisposable
    {
        void Open(IMedia media);
        void Play();
        void Stop();
        bool IsPlaying { get; }
    }

    public interface IMediaPlayerEvents
    {
        event EventHandler MediaEnded;
        event EventHandler PlayerEncounteredError;
    }

    public interface IAudioPlayer : IPlayer
    {
        IMediaPlayerEvents Events { get; }
    }

    public interface IVideoPlayer : IPlayer
    {
        bool Mute { set; }
        IMemoryRenderer CustomRenderer { get; }
    }
}
