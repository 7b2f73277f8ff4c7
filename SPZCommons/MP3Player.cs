using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using NAudio;
using System.IO;
using System.Security.Policy;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Declarations;
using Declarations.Media;
using Declarations.Players;
using Implementation;

namespace SPZCommons
{
    /// <summary>
    /// Plays queued sound files one at a time on a background thread; PlaySoundFile plays directly
    /// on the same player and can cut into the queue.
    /// </summary>
    public class MP3Player
    {
        // Items are added to the queue. This queue implements FIFO order
        Queue<string> _queue;

        // Items that we receive, we need to process
        ManualResetEvent _hasNewItems;

        // Signal that we want to terminate the program
        ManualResetEvent _terminate;

        // Signal to wait until we are finish with a prior playing
        ManualResetEvent _waiting;

        MediaPlayerFactory _factory;

        private IAudioPlayer _player;

        // The thread
        Thread _soundThread;



        public MP3Player()
        {
            // init queues, events
            _queue = new Queue<string>();
            _hasNewItems = new ManualResetEvent(false);
            _terminate = new ManualResetEvent(false);
            // Starts signalled so nothing blocks before the first item has been opened.
            _waiting = new ManualResetEvent(true);

            // Create a player to play the media
            _factory = new MediaPlayerFactory(true);
            // The player created first is not used, so it is disposed at once; only the second is
            // kept and hooked.
            _factory.CreatePlayer<IAudioPlayer>().Dispose();
            this._player = _factory.CreatePlayer<IAudioPlayer>();

            // Hook player events
            this._player.Events.MediaEnded += (sender, args) => this._waiting.Set();
            // A file that cannot be played ends in an error instead of MediaEnded.
            this._player.Events.PlayerEncounteredError += (sender, args) => this._waiting.Set();

            _player.Play();

            // Create the thread
            _soundThread = new Thread(ProcessQueue);

            // Mark it as a background thread so it terminates when the main function ends.
            _soundThread.IsBackground = true;

            // Start it
            _soundThread.Start();
        }

        /// <summary>
        /// Takes the whole pending queue in one batch and plays each file to its end before taking
        /// the next one.
        /// </summary>
        private void ProcessQueue()
        {
            while (true)
            {
                // Wait for a signal when there is something in the 
                // queue, or we got a signal to quit
                int idx = WaitHandle.WaitAny(new WaitHandle[] { _hasNewItems, _terminate });

                // if we got a Signal to quit, then quit
                if (idx == 1)
                    return;

                // Reset to we can wait for more events
                _hasNewItems.Reset();

                // We should have items on our queue now, remove it
                Queue<string> queue;

                // Copying under the lock lets AddToQueue keep adding while files play; anything
                // added during playback is picked up in the next batch.
                lock (_queue)
                {
                    // Copy and clear the queue;
                    queue = new Queue<String>(_queue);
                    _queue.Clear();
                }

                // For each item in the queue, process it
                foreach (string url in queue)
                {
                    // Reset the signal
                    _waiting.Reset();

                    // A missing file is skipped and the event set again, so the wait below never
                    // blocks on it.
                    if (!File.Exists(url))
                    {
                        _waiting.Set();
                        continue;
                    }

                    IMediaFromFile media = _factory.CreateMedia<IMediaFromFile>(url);

                    _player.Open(media);

                    // MediaEnded or PlayerEncounteredError sets _waiting; without either event
                    // firing, this loop waits forever on the current file.
                    _player.Play();

                    // wait until this is finished
                    _waiting.WaitOne();
                    media.Dispose();
                }
            }
        }

        /// <summary>
        /// May be called from any thread; the lock guards only the queue, and setting the event
        /// wakes the worker.
        /// </summary>
        public void AddToQueue(string filePath)
        {
            // Add to the queue
            lock (_queue)
            {
                _queue.Enqueue(filePath);
            }

            // Signal that we have a new item in our queue.
            _hasNewItems.Set();
        }

        public bool OpenFile(string file)
        {
            if (!File.Exists(file))
            {
                Logger.Log("\nMP3PLAYER >>> File doesn't exist\n" + file + "\n");
                return false;
            }
            try
            {                
                return true;  
            }
            catch (Exception e)
            {
                Logger.Log(e, "");
                return false;
            }
        }

        /// <summary>
        /// Plays right away without queueing or waiting, replacing whatever the shared player has
        /// open.
        /// </summary>
        public void PlaySoundFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            IMediaFromFile media = _factory.CreateMedia<IMediaFromFile>(path);
            _player.Open(media);
            _player.Play();            
        }

        private void PlaybackStopped(object sender, StoppedEventArgs args)
        {
            _waiting.Set();
        }

        public void Stop()
        {

        }

        private void Reset()
        {

        }

        /// <summary>
        /// Join returns only after the current file ends, because the worker checks _terminate only
        /// between batches.
        /// </summary>
        public void Dispose()
        {            
            _terminate.Set();
            _soundThread.Join();
        }
    }
}
