/*
 * Keeps one MediaPlayer per named sound effect and looks it up by name on every play call, so
 * replaying a sound rewinds the same player instead of creating a new one. The players are all
 * built when the shared instance is first created. Most public methods are thin wrappers that pass
 * a fixed key to PlaySound, and every play path checks the enabled flag first. The two ear cues
 * pan a player fully left or right. They keep their completion state in two lock-guarded fields: a
 * task source for the awaitable cue, and a one-shot finish callback for a right-ear cue played
 * with a handler. StopDLTEarCues and StopAllSounds take and clear both fields before pausing
 * players, and only then run any pending right-ear callback.
 */
using System;
using System.Threading.Tasks;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.System;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator.Services
{
    /// <summary>
    /// Manages sound effects for the UAV simulation
    /// </summary>
    public class SoundManager
    {
        private static SoundManager _instance;
        /// <summary>
        /// Created lazily on first access, and the constructor loads every sound at that moment, so
        /// the first caller pays the whole loading cost.
        /// </summary>
        public static SoundManager Instance => _instance ??= new SoundManager();

        /// <summary>
        /// Keyed by the names passed to LoadSound. A name whose load threw is simply absent, and
        /// every play method then skips it, apart from the right-ear cue, which calls its handler
        /// at once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, MediaPlayer> soundPlayers;
        private bool isSoundEnabled = true;
        /// <summary>
        /// Set while PlayDLTEarCueAsync awaits a cue. CancelPendingDltEarCue takes it and completes
        /// it with false, so that await returns false early.
        /// </summary>
        private TaskCompletionSource<bool> dltEarCueCompletion;
        /// <summary>
        /// Holds the once-only wrapper of the current right-ear cue that has a handler. It is taken
        /// out under the lock, so the handler runs once whether the media ends, fails or is
        /// stopped.
        /// </summary>
        private Action dltRightEarFinish;
        /// <summary>
        /// Guards both ear-cue fields above, which media events and stop calls can read and clear
        /// from different threads.
        /// </summary>
        private readonly object dltEarCueLock = new object();
        /// <summary>
        /// Longest wait for a cue in PlayDLTEarCueAsync: with no end or failure event after 6000
        /// ms, the call returns false.
        /// </summary>
        private const int DLTEarCueTimeoutMs = 6000;

        public bool IsSoundEnabled 
        { 
            get => isSoundEnabled; 
            // Turning sound off also stops everything, which cancels any awaited ear cue and runs
            // any pending right-ear callback. Turning it back on starts nothing.
            set 
            { 
                isSoundEnabled = value;
                if (!value)
                {
                    StopAllSounds();
                }
            } 
        }

        private SoundManager()
        {
            soundPlayers = new System.Collections.Generic.Dictionary<string, MediaPlayer>();
            // Runs inside the constructor, so every player exists before any play call can reach
            // the dictionary.
            LoadSounds();
        }

        private void LoadSounds()
        {
            // Pre-load commonly used sounds
            LoadSound("Beep", "ms-appx:///Assets/PBM Assets/Audio/RC/Beep.wav");
            LoadSound("MissileLaunch", "ms-appx:///Assets/PBM Assets/Audio/UAV/MissileLaunch.wav");
            LoadSound("MissileImpact", "ms-appx:///Assets/PBM Assets/Audio/UAV/MissileImpact.wav");
            LoadSound("Incorrect", "ms-appx:///Assets/PBM Assets/Audio/UAV/incorrect.wav");
            LoadSound("LSKToggle", "ms-appx:///Assets/PBM Assets/Audio/RC/LSK Key Toggle Sound.wav");
            LoadSound("RapidFireCorrect", "ms-appx:///Assets/PBM Assets/Audio/UAV/dingCorrectRapidFire.wav");
            
            // Target callout sounds
            LoadSound("TargetNBuilding", "ms-appx:///Assets/PBM Assets/Audio/UAV/uav_tgt_n_bldg_voice.wav");
            LoadSound("TargetEBuilding", "ms-appx:///Assets/PBM Assets/Audio/UAV/uav_tgt_e_bldg_voice.wav");
            LoadSound("TargetSBuilding", "ms-appx:///Assets/PBM Assets/Audio/UAV/uav_tgt_s_bldg_voice.wav");
            LoadSound("TargetWBuilding", "ms-appx:///Assets/PBM Assets/Audio/UAV/uav_tgt_w_bldg_voice.wav");
            LoadSound("TGTChange", "ms-appx:///Assets/PBM Assets/Audio/RC/TGTChange.wav");
            LoadSound("DesiredTGTChange", "ms-appx:///Assets/PBM Assets/Audio/RC/DesiredTGTChangeSound.wav");
            LoadSound("DLTLeftEar", "ms-appx:///Assets/PBM Assets/Audio/DLT/Menu Scene Sounds/dlt_left_ear_initial_ken.wav");
            LoadSound("DLTRightEar", "ms-appx:///Assets/PBM Assets/Audio/DLT/Menu Scene Sounds/dlt_right_ear_initial_ken.wav");
            
            // Cockpit sounds
            LoadSound("CockpitBackgroundNoise", "ms-appx:///Assets/PBM Assets/Audio/RC/CockpitBackgroundNoise.wav");
            LoadSound("EnemyMissileIncoming", "ms-appx:///Assets/PBM Assets/Audio/RC/EnemyMissileIncoming.wav");
            LoadSound("UserAircraftHitSound", "ms-appx:///Assets/PBM Assets/Audio/RC/UserAircraftHitSound.wav");
            LoadSound("AircraftExplosion", "ms-appx:///Assets/PBM Assets/Audio/RC/SoundsEffectsExplodeCan.wav");
            LoadSound("RadarTrackingSound", "ms-appx:///Assets/PBM Assets/Audio/RC/RadarTrackingSound(Repeat).wav");
        }

        /// <summary>
        /// Builds each player synchronously, blocking on the storage-file lookup. A file URI goes
        /// through StorageFile first and falls back to a URI source if that throws, and any other
        /// exception leaves the name unregistered.
        /// </summary>
        private void LoadSound(string name, string path)
        {
            try
            {
                var player = new MediaPlayer();
                var sourceUri = ResolveAssetUri(path);

                if (sourceUri.IsFile)
                {
                    try
                    {
                        var storageFile = StorageFile.GetFileFromPathAsync(sourceUri.LocalPath).AsTask().GetAwaiter().GetResult();
                        player.Source = MediaSource.CreateFromStorageFile(storageFile);
                    }
                    catch (Exception)
                    {
                        // Fallback to URI source when storage-file lookup is unavailable (unpackaged runs).
                        player.Source = MediaSource.CreateFromUri(sourceUri);
                    }
                }
                else
                {
                    player.Source = MediaSource.CreateFromUri(sourceUri);
                }

                // Default volume for every loaded player until SetVolume overwrites it.
                player.Volume = 0.7;
                // Indexer assignment, so loading the same name twice keeps the later player.
                soundPlayers[name] = player;
            }
            catch (Exception)
            {
                // Sound loading failure should not crash the simulation
            }
        }

        private static Uri ResolveAssetUri(string assetPath)
        {
            try
            {
                if (assetPath.StartsWith("ms-appx:///", StringComparison.OrdinalIgnoreCase))
                {
                    var relativePath = assetPath.Substring("ms-appx:///".Length)
                        .Replace('/', System.IO.Path.DirectorySeparatorChar);
                    return new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, relativePath));
                }

                if (Uri.TryCreate(assetPath, UriKind.Absolute, out var absoluteUri) && absoluteUri.IsAbsoluteUri)
                {
                    return absoluteUri;
                }

                return new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, assetPath));
            }
            catch (Exception)
            {
                return new Uri(AppContext.BaseDirectory);
            }
        }

        /// <summary>
        /// Rewinds to zero before Play, so a sound that has already played, or is still playing,
        /// starts again from the beginning. Unknown names do nothing.
        /// </summary>
        public void PlaySound(string soundName)
        {
            if (!isSoundEnabled) return;

            if (soundPlayers.TryGetValue(soundName, out var player))
            {
                try
                {
                    player.Position = TimeSpan.Zero;
                    player.Play();
                }
                catch (Exception)
                {
                    // Silently fail if sound can't be played
                }
            }
        }

        public void PlayBeep()
        {
            PlaySound("Beep");
        }

        public void PlayLSKToggle()
        {
            PlaySound("LSKToggle");
        }

        public void PlayMissileLaunch()
        {
            PlaySound("MissileLaunch");
        }

        public void PlayMissileImpact()
        {
            PlaySound("MissileImpact");
        }

        public void PlayIncorrect()
        {
            PlaySound("Incorrect");
        }

        public void PlayRapidFireCorrect()
        {
            PlaySound("RapidFireCorrect");
        }

        /// <summary>
        /// Accepts full direction names or their initials in any case: "east" and "e" both play the
        /// east callout. Any other text plays nothing.
        /// </summary>
        public void PlayTargetCallout(string direction)
        {
            switch (direction.ToUpper())
            {
                case "NORTH":
                case "N":
                    PlaySound("TargetNBuilding");
                    break;
                case "EAST":
                case "E":
                    PlaySound("TargetEBuilding");
                    break;
                case "SOUTH":
                case "S":
                    PlaySound("TargetSBuilding");
                    break;
                case "WEST":
                case "W":
                    PlaySound("TargetWBuilding");
                    break;
            }
        }

        /// <summary>
        /// Maps each listed enum value to its initial and reuses the string overload. Values other
        /// than these four play nothing.
        /// </summary>
        public void PlayTargetCallout(RequestedTarget target)
        {
            switch (target)
            {
                case RequestedTarget.N:
                    PlayTargetCallout("N");
                    break;
                case RequestedTarget.E:
                    PlayTargetCallout("E");
                    break;
                case RequestedTarget.S:
                    PlayTargetCallout("S");
                    break;
                case RequestedTarget.W:
                    PlayTargetCallout("W");
                    break;
            }
        }

        public void PlayButtonClick()
        {
            PlayLSKToggle();
        }

        public void PlayCorrect()
        {
            PlayRapidFireCorrect();
        }

        /// <summary>
        /// Clears the awaited cue and takes the right-ear callback before pausing, so any code
        /// reacting to them sees the cue as finished.
        /// </summary>
        public void StopAllSounds()
        {
            CancelPendingDltEarCue();
            var rightEarFinish = TakeDltRightEarFinish();

            foreach (var player in soundPlayers.Values)
            {
                try
                {
                    player.Pause();
                    player.Position = TimeSpan.Zero;
                }
                catch
                {
                    // Silently fail if player can't be stopped
                }
            }

            // Runs after every player is paused and rewound, outside the lock. The wrapper's own
            // once-only guard stops a later MediaEnded from calling the handler again.
            rightEarFinish?.Invoke();
        }

        /// <summary>
        /// Clamps the value to 0..1, so 1.4 becomes 1 and -0.2 becomes 0, then applies it to every
        /// loaded player, replacing the 0.7 default.
        /// </summary>
        public void SetVolume(double volume)
        {
            // Clamp volume between 0 and 1
            volume = Math.Max(0, Math.Min(1, volume));
            
            foreach (var player in soundPlayers.Values)
            {
                player.Volume = volume;
            }
        }

        // DLT ear cue methods
        
        /// <summary>
        /// Play the left ear cue.
        /// </summary>
        public void PlayDLTLeftEar()
        {
            // Pans fully left and rewinds before playing. It attaches no completion handling, so
            // callers cannot learn when the cue ends.
            if (!isSoundEnabled) return;

            if (soundPlayers.TryGetValue("DLTLeftEar", out var player))
            {
                try
                {
                    player.AudioBalance = -1.0; // Full left channel
                    player.Position = TimeSpan.Zero;
                    player.Play();
                }
                catch (Exception)
                {
                    // Silently fail if sound can't be played
                }
            }
        }

        /// <summary>
        /// Play the right ear cue and call a completion handler when it ends.
        /// </summary>
        public void PlayDLTRightEar(Action onComplete = null)
        {
            // When sound is disabled, and further down when the player is missing, the handler
            // still runs at once, so a caller waiting on it proceeds.
            if (!isSoundEnabled) {
                onComplete?.Invoke();
                return;
            }

            if (soundPlayers.TryGetValue("DLTRightEar", out var player))
            {
                // Starts as the raw handler, so the catch block can still report a throw that
                // happens before the wrapper is built.
                Action finish = onComplete;
                try
                {
                    player.AudioBalance = 1.0; // Full right channel
                    player.Position = TimeSpan.Zero;

                    if (onComplete != null) {
                        // Stays 0 until the first call through the wrapper. Interlocked.Exchange
                        // lets only the first of MediaEnded, MediaFailed, a stop call or the catch
                        // block reach onComplete.
                        var finished = 0;
                        // The local handlers read the captured finish variable when they run, so
                        // they call the wrapper assigned below, not the raw handler.
                        void OnMediaEnded(MediaPlayer sender, object args)
                        {
                            finish();
                        }

                        void OnMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
                        {
                            finish();
                        }

                        // The handlers detach themselves before calling back, so the callback
                        // runs once per play.
                        finish = () => {
                            if (System.Threading.Interlocked.Exchange(ref finished, 1) != 0) return;
                            player.MediaEnded -= OnMediaEnded;
                            player.MediaFailed -= OnMediaFailed;
                            lock (dltEarCueLock) {
                                // Clears the shared field only if it still holds this cue's
                                // wrapper, so a newer cue's callback stored in the meantime is
                                // left alone.
                                if (ReferenceEquals(dltRightEarFinish, finish)) {
                                    dltRightEarFinish = null;
                                }
                            }
                            onComplete();
                        };

                        // Stored before the handlers are attached and Play is called, so a stop
                        // call during playback can find the wrapper and run it.
                        lock (dltEarCueLock) {
                            dltRightEarFinish = finish;
                        }
                        player.MediaEnded += OnMediaEnded;
                        player.MediaFailed += OnMediaFailed;
                    }

                    player.Play();
                }
                catch (Exception)
                {
                    // A throw during setup or Play still reports completion. The call goes through
                    // the wrapper, or through the raw handler if the throw came before the wrapper
                    // was built, and does nothing when no handler was given.
                    finish?.Invoke();
                }
            }
            else {
                onComplete?.Invoke();
            }
        }

        /// <summary>
        /// Returns true only when MediaEnded fires. It returns false for disabled sound, a missing
        /// player, a media failure, a throw, the timeout, or cancellation by a stop call.
        /// </summary>
        public async Task<bool> PlayDLTEarCueAsync(bool leftEar)
        {
            var soundName = leftEar ? "DLTLeftEar" : "DLTRightEar";
            if (!isSoundEnabled) return false;

            if (!soundPlayers.TryGetValue(soundName, out var player)) {
                return false;
            }

            // Stopping both cues first completes any earlier awaited cue with false and runs any
            // pending right-ear callback, so only one awaited cue is tracked at a time.
            StopDLTEarCues();

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the media event or the stop call that completes this source.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (dltEarCueLock) {
                dltEarCueCompletion = completion;
            }

            void OnMediaEnded(MediaPlayer sender, object args)
            {
                completion.TrySetResult(true);
            }

            void OnMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
            {
                completion.TrySetResult(false);
            }

            player.MediaEnded += OnMediaEnded;
            player.MediaFailed += OnMediaFailed;

            try {
                player.AudioBalance = leftEar ? -1.0 : 1.0;
                player.Position = TimeSpan.Zero;
                player.Play();

                // Example: a cue that ends after 2 s wins the race and yields true. With no event
                // by 6 s, the delay wins and the source is forced to false.
                var completed = await Task.WhenAny(completion.Task, Task.Delay(DLTEarCueTimeoutMs)).ConfigureAwait(false);
                if (completed != completion.Task) {
                    completion.TrySetResult(false);
                }

                // Awaits the source rather than returning a constant, because a stop call or a
                // failure may already have set it to false, and TrySetResult keeps only the first
                // result.
                return await completion.Task.ConfigureAwait(false);
            }
            catch (Exception)
            {
                completion.TrySetResult(false);
                return false;
            }
            finally
            {
                // Handlers are detached on every path, so later plays of this shared player cannot
                // touch the finished source. The field is cleared only if no newer cue has
                // replaced it.
                player.MediaEnded -= OnMediaEnded;
                player.MediaFailed -= OnMediaFailed;

                lock (dltEarCueLock) {
                    if (ReferenceEquals(dltEarCueCompletion, completion)) {
                        dltEarCueCompletion = null;
                    }
                }
            }
        }

        /// <summary>
        /// Pauses without rewinding, unlike StopAllSounds. Both play methods rewind before playing
        /// anyway.
        /// </summary>
        public void StopDLTEarCues()
        {
            CancelPendingDltEarCue();
            var rightEarFinish = TakeDltRightEarFinish();

            foreach (var soundName in new[] { "DLTLeftEar", "DLTRightEar" })
            {
                if (soundPlayers.TryGetValue(soundName, out var player))
                {
                    try
                    {
                        player.Pause();
                    }
                    catch (Exception)
                    {
                        // Silently fail
                    }
                }
            }

            rightEarFinish?.Invoke();
        }

        /// <summary>
        /// Take and clear happen under one lock, so two concurrent stop calls cannot both get the
        /// callback.
        /// </summary>
        private Action TakeDltRightEarFinish()
        {
            lock (dltEarCueLock) {
                var finish = dltRightEarFinish;
                dltRightEarFinish = null;
                return finish;
            }
        }

        /// <summary>
        /// Takes and clears the source under the lock, then completes it with false outside it.
        /// TrySetResult does nothing if the cue has already finished.
        /// </summary>
        private void CancelPendingDltEarCue()
        {
            TaskCompletionSource<bool> pending;
            lock (dltEarCueLock) {
                pending = dltEarCueCompletion;
                dltEarCueCompletion = null;
            }

            pending?.TrySetResult(false);
        }

        /// <summary>
        /// Play cockpit background noise.
        /// </summary>
        public void PlayCockpitBackgroundNoise()
        {
            PlaySound("CockpitBackgroundNoise");
        }

        public void PlayEnemyMissileIncoming()
        {
            PlaySound("EnemyMissileIncoming");
        }

        public void PlayUserAircraftHit()
        {
            PlaySound("UserAircraftHitSound");
        }

        public void PlayAircraftExplosion()
        {
            PlaySound("AircraftExplosion");
        }

        /// <summary>
        /// Example: with the player at 0.7 and an override of 1.5, it plays at 1.0, and the end
        /// handler restores 0.7 and detaches itself.
        /// </summary>
        public void PlayAircraftExplosion(double volumeOverride)
        {
            if (!isSoundEnabled) return;

            if (soundPlayers.TryGetValue("AircraftExplosion", out var player))
            {
                try
                {
                    // Temporarily override volume for this playback (clamped to 0..1).
                    var clampedOverride = Math.Max(0.0, Math.Min(1.0, volumeOverride));
                    var previousVolume = player.Volume;
                    player.Volume = clampedOverride;

                    // Restore original volume when finished
                    player.Position = TimeSpan.Zero;
                    // Subscribed before Play so the end event cannot be missed. The local function
                    // declared below is already usable here.
                    player.MediaEnded += OnMediaEnded;
                    player.Play();

                    void OnMediaEnded(MediaPlayer sender, object args)
                    {
                        sender.MediaEnded -= OnMediaEnded;
                        sender.Volume = previousVolume;
                    }
                }
                catch (Exception)
                {
                    // Silently fail if sound can't be played
                }
            }
        }

        public void PlayRadarTrackingSound()
        {
            PlaySound("RadarTrackingSound");
        }
    }
}
