/*
 * Plays a camera's network stream through a media-player factory into an in-memory renderer and
 * serves the latest frame as an image or as encoded bytes. The constructor copies settings from a
 * reference camera and builds the player, and Init or Play opens the stream and arms a two-second
 * watchdog timer. A tick that finds playback stopped calls Restart, which rebuilds the player
 * under a lock and plays again. Frame readers try the same lock and return null instead of waiting
 * during a restart. Stop sets a flag that keeps the watchdog from being armed again.
 */
using Declarations;
using Declarations.Media;
using Declarations.Players;
using Implementation;
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Timers;

namespace SPZCommons
{
    public class FreeFlowCamera : Camera
    {
        public IMediaPlayerFactory m_factory = null;
        public IVideoPlayer m_player = null;
        private IMedia m_media = null;
        private IMemoryRenderer m_memRenderer = null;
        public string m_options = null;
        /// <summary>
        /// Started only by Play, Restart and the tick handler, and each tick stops it before doing
        /// anything else.
        /// </summary>
        private System.Timers.Timer m_playingCheckTimer = null;
        /// <summary>
        /// Held by Restart while the player and renderer are replaced; frame readers only TryEnter
        /// it, so they never block on a restart.
        /// </summary>
        private object m_lockMonitorRestartStream = null;
        /// <summary>
        /// Only Stop sets this and nothing here clears it, so after Stop no path re-arms the
        /// watchdog and Play's wait loop ends early.
        /// </summary>
        private bool forceStopTimer = false;
        /// <summary>
        /// Lets only the first failed wait in Play give up after about 3 seconds; Play clears it,
        /// so later waits run the full loop.
        /// </summary>
        private bool firstNoConnectBreak = true;

        /// <summary>
        /// Exceptions are logged and not rethrown, so an instance is still returned, possibly with
        /// m_factory or m_player left null.
        /// </summary>
        public FreeFlowCamera(Camera refCamera)
        {
            try
            {
                m_lockMonitorRestartStream = new object();

                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC 01");
                m_playingCheckTimer = new System.Timers.Timer();
                if (Properties.Settings.Default.logsmore) { Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC 02"); }

                m_playingCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCheckPlayTimer);
                if (Properties.Settings.Default.logsmore) { Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC 03"); }

                m_playingCheckTimer.Interval = 2000;
                if (Properties.Settings.Default.logsmore) { Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC 04"); }

                // Must run before SetFormat below, which uses the m_resX and m_resY copied here.
                SetCamera(refCamera);
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC 05");

                m_factory = new MediaPlayerFactory(true);
                if (Properties.Settings.Default.logsmore) { Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC 06"); }

                m_player = m_factory.CreatePlayer<IVideoPlayer>();
                m_player.Mute = true;
                if (Properties.Settings.Default.logsmore) { Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC 07"); }

                m_memRenderer = m_player.CustomRenderer;
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC 08 m_resX = " + m_resX + " / m_resY = " + m_resY);

                // Construction ends here with no format set; GetPicture would then throw inside
                // its try and return the blank image.
                if (m_memRenderer == null)
                {
                    Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC NULL");
                    return;
                }

                m_memRenderer.SetFormat(new BitmapFormat(m_resX, m_resY, ChromaType.RV32));
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FFC 09");
            }
            catch (Exception e)
            {
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > " + e);
            }
        }

        /// <summary>
        /// Stopping the timer first keeps ticks from overlapping while a restart blocks for many
        /// seconds. The handler re-arms it itself only when playback is running or the check
        /// throws; otherwise Restart or Play does, unless Stop was called.
        /// </summary>
        private void OnCheckPlayTimer(object source, ElapsedEventArgs e)
        {
            try
            {
                m_playingCheckTimer.Stop();

                if (!m_player.IsPlaying)
                {
                    if (Properties.Settings.Default.logsmore) { Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > Start_PLAY_again777"); }
                    Restart();
                    // Polls the new player once a second, up to 10 times, only to log when the
                    // stream comes up; re-arming is left to Restart and Play.
                    int i = 10;
                    while (i > 0)
                    {
                        i--;
                        if (m_player.IsPlaying)
                        {
                            Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > Stream is playing! [" + m_name + "]");
                            break;
                        }

                        System.Threading.Thread.Sleep(1000);
                    }

                }
                else
                {
                   if (forceStopTimer==false) m_playingCheckTimer.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > " + ex);
                if (forceStopTimer==false) m_playingCheckTimer.Start();
            }
        }

        /// <summary>
        /// A null reference leaves the inherited defaults in place.
        /// </summary>
        private void SetCamera(Camera cam)
        {
            if (cam == null)
                return;

            m_IP = cam.GetAddress();
            m_name = cam.GetName();
            m_resX = cam.ResX();
            m_resY = cam.ResY();
            m_user = cam.m_user;
            m_password = cam.m_password;
            m_timeout = cam.GetTimeout();
            m_picturePath = cam.GetPicturePath();
            m_streamPath = cam.GetStreamPath();
            m_res = cam.m_res;
        }

        public override void Stop()
        {
            try
            {
                // Set before stopping the player so a tick seeing it stopped neither restarts it
                // nor re-arms the timer.
                forceStopTimer = true;
                if (m_player.IsPlaying)
                {
                    m_player.Stop();
                }
                m_playingCheckTimer.Stop();
            }
            catch (Exception e)
            {
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > " + e);
            }
        }

        public override void Init()
        {
            Play();
        }

        /// <summary>
        /// Returns at once if already playing. Otherwise it opens media from m_streamPath with
        /// m_options as its single option, starts it, blocks the caller until IsPlaying or the loop
        /// gives up, then arms the watchdog.
        /// </summary>
        public void Play()
        {
            try
            {
                if (m_player != null && m_player.IsPlaying)
                {
                    if (Properties.Settings.Default.logsmore) { Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > Stream uspesne spusteny (isplaying==true)"); }
                    return;
                }
                // With an empty path nothing is opened, but the wait loop below still runs until
                // it gives up.
                if (m_streamPath != "")
                {
                    m_media = m_factory.CreateMedia<IMedia>(m_streamPath, new string[] { m_options });
                    m_player.Open(m_media);
                    m_media.Parse(true);
                    m_player.Play();
                }

                if (Properties.Settings.Default.logsmore)
                {
                    if (m_player.IsPlaying == false) Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > Stream sa nespustil(isplaying==false)"); else Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > 88Stream uspesne spusteny (isplaying==true)");
                }
                // Each pass sleeps 11 - i seconds before decrementing i: 1, 2, ... 10 s, so a
                // stream that never starts costs 55 s. On the first failure the i == 8 break comes
                // after 1 + 2 = 3 s; after Stop the loop ends following its current sleep.
                int i = 10;
                while (!m_player.IsPlaying)
                {
                    Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > Stream sa nespustil(CAKAM) - nazov kamery: [" + m_name + "]");
                    System.Threading.Thread.Sleep(1000 * (11 - i));
                    if (--i <= 0 || forceStopTimer || (firstNoConnectBreak && i == 8))
                    {
                        if (firstNoConnectBreak && i == 8)
                        {
                            firstNoConnectBreak = false;
                                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > Stream sa nespustil(VYSKAKUJEM PRVY RAZ) - nazov kamery: [" + m_name + "]");
                        }
                        else Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > Stream sa nespustil(VYSKAKUJEM) - nazov kamery: [" + m_name + "]");

                        break;
                    }

                    Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > Stream sa nespustil( " + (11 - i) + "x )");
                }

                if (m_player.IsPlaying)
                {
                    Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > Stream sa spustil(!!!) - nazov kamery: [" + m_name + "]- [" + m_name + "]");
                }

                // Armed even when the wait gave up, so the next tick sees playback stopped and
                // triggers Restart.
                if (forceStopTimer==false) m_playingCheckTimer.Start();

            }
            catch (Exception e)
            {
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > errPLAY:  - nazov kamery: [" + m_name + "]" + e);
                if (forceStopTimer==false) m_playingCheckTimer.Start();
            }
        }

        private bool IsPlaying()
        {
            try
            {
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Blocks until it owns the lock, so restarts run one at a time and frame readers get null
        /// for the whole restart, including Play's wait of up to 55 s inside it.
        /// </summary>
        private void Restart()
        {
            Monitor.Enter(m_lockMonitorRestartStream);
            try
            {
                // Another caller may already have restored playback while this one waited for the
                // lock.
                // The tick stopped the timer, so it is re-armed here as Play would have done.
                if (m_player.IsPlaying)
                {
                    if (forceStopTimer==false) m_playingCheckTimer.Start();
                    return;
                }

                 // The old player and media are disposed before replacements are made; the factory
                 // is reused.
                 m_player.Stop();
                 m_player.Dispose();
                 // Null when no media was ever made (no stream path, or Play failed making it).
                 if (m_media != null) m_media.Dispose();

                 m_player = m_factory.CreatePlayer<IVideoPlayer>();
                 m_memRenderer = m_player.CustomRenderer;
                 m_memRenderer.SetFormat(new BitmapFormat(m_resX, m_resY, ChromaType.RV32));
                 Play();
                
            }
            catch (Exception e)
            {
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > errRestartPlay-" + e);
               if (forceStopTimer==false) m_playingCheckTimer.Start();
            }
            finally
            {
                Monitor.Exit(m_lockMonitorRestartStream);
            }
        }

        /// <summary>
        /// Returns a clone that the caller owns and must dispose; the renderer's frame is disposed
        /// here. Null when a restart holds the lock or reading fails.
        /// </summary>
        public Image GetPictureImage()
        {
            // Like GetPicture: null rather than waiting while a restart replaces the renderer.
            if (!Monitor.TryEnter(m_lockMonitorRestartStream))
                return null;
            try
            {

                 using (Bitmap frame = m_memRenderer.CurrentFrame)
                 {
                     return (System.Drawing.Image)(frame.Clone());
                 }
            }
            catch (Exception e)
            {
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > " + e);
                return null;
            }
            finally
            {
                Monitor.Exit(m_lockMonitorRestartStream);
            }
        }

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch below also receive corrupted-state
        /// exceptions such as access violations.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public override byte[] GetPicture()
        {

            // Null means a restart holds the lock; a blank image means reading or encoding the
            // frame threw.
            if (Monitor.TryEnter(m_lockMonitorRestartStream))
            {
                try
                {
                    // Only the bytes leave here, so both bitmaps are disposed.
                    using (Bitmap frame = m_memRenderer.CurrentFrame)
                    using (Bitmap bmp = new Bitmap(frame))
                    {
                        return ServerCommon.Image2Byte(bmp);
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FAIL_GetPicture" + e);
                    //exceptions - return blank image to prevent crash
                    byte[] blankPicture;
                    // One white pixel stretched to 1024 x 1024 gives an all-white image of that
                    // size.
                    using (Bitmap whitePixel = new Bitmap(1, 1))
                    {
                        whitePixel.SetPixel(0, 0, Color.White);
                        using (Bitmap bmpOrig = new Bitmap(whitePixel, 1024, 1024))
                        {
                            blankPicture = ServerCommon.Image2Byte(bmpOrig);
                        }
                    }
                    Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > FAIL_GetPicture____________________RETURN BLANK BITMAP " + m_name + "THREAD " + Thread.CurrentThread.ManagedThreadId);
                    return blankPicture;
                }
                finally
                {
                    Monitor.Exit(m_lockMonitorRestartStream);
                }
            }
            else
            {
                return null;
            }
        }
    }
}
