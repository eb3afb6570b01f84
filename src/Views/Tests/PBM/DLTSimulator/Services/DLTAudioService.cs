using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Microsoft.UI.Xaml;

namespace QuadeLia.Views.Tests.PBM.DLTSimulator.Services
{
    /// <summary>
    /// Audio service specifically designed for Dichotic Listening Test (DLT) audio playback.
    /// Handles simultaneous dual-ear audio playback using two independent MediaPlayer instances
    /// for reliable stereo separation in dichotic testing with perfect synchronization.
    /// </summary>
    public class DLTAudioService : IDisposable
    {
        private MediaPlayer? leftEarPlayer;
        private MediaPlayer? rightEarPlayer;
        private string currentLeftSound = "";
        private string currentRightSound = "";
        private bool isSlowSpeed = true;
        private double voiceRate = 1.0; // Time in seconds for complete playback
        private bool isSoundEnabled = true;
        private bool isPlaying = false;
        private bool isDisposed = false;
        private System.Random random = new System.Random();
        
        // Timing and synchronization tracking
        private bool leftEarFinished = false;
        private bool rightEarFinished = false;
        private readonly object completionLock = new object();

        /// <summary>
        /// Monotonically increasing counter bumped by <see cref="StopPlayback"/>.
        /// Async continuations (timeout task, retry load) capture the generation at
        /// start and abort if it has advanced, preventing a stale response or stale
        /// audio load from firing into a session that has already been stopped.
        /// </summary>
        private int playbackGeneration = 0;

        /// <summary>
        /// True between a pair being spin-started and the pair being either completed
        /// (OnSoundPairComplete) or cancelled (OnSoundPairAborted). Lets us abort a
        /// pair cleanly if OnSoundPairStarting fired but the pair then never completes.
        /// Access under <see cref="completionLock"/>.
        /// </summary>
        private bool pairAnnounced = false;

        /// <summary>
        /// Consecutive load-and-play failures. If LoadNextPairWithRetryAsync keeps
        /// failing (permissions revoked, every candidate asset missing, etc.) the
        /// service stops itself instead of burning CPU in a 1-second timeout loop.
        /// </summary>
        private int consecutiveLoadFailures = 0;
        private const int MaxConsecutiveLoadFailures = 30;
        
        /// <summary>
        /// Event raised when a complete sound pair has been played and a response is expected.
        /// </summary>
        public Action? OnSoundPairComplete { get; set; }
        
        /// <summary>
        /// Event raised when the response timer has expired without a response.
        /// </summary>
        public Action? OnCheckForMissedResponse { get; set; }

        /// <summary>
        /// Event raised right before a new sound pair is played (including replay).
        /// Parameters: Ear1 (Left), Ear2 (Right), Ear1IsNumber, Ear2IsNumber.
        /// Consumers can capture these values for trial logging.
        /// </summary>
        public Action<string, string, bool, bool>? OnSoundPairStarting { get; set; }

        /// <summary>
        /// Event raised when an already-announced pair has failed before completing.
        /// Consumers use this to discard the last captured trial snapshot.
        /// </summary>
        public Action? OnSoundPairAborted { get; set; }

        /// <summary>
        /// Optional asynchronous pacing hook awaited before each stochastic pair.
        /// </summary>
        public Func<Task>? OnTrialGapAsync { get; set; }
        
        /// <summary>
        /// Defines available audio characters for selection.
        /// </summary>
        private enum AudioCharacter
        {
            // Numbers
            One = '1', Two = '2', Three = '3', Four = '4', Five = '5', 
            Six = '6', Seven = '7', Eight = '8', Nine = '9',
            // Letters
            A = 'a', B = 'b', C = 'c', D = 'd', E = 'e', F = 'f', G = 'g', 
            H = 'h', I = 'i', J = 'j', K = 'k', L = 'l', M = 'm', N = 'n',
            O = 'o', P = 'p', Q = 'q', R = 'r', S = 's', T = 't', U = 'u',
            V = 'v', W = 'w', X = 'x', Y = 'y', Z = 'z'
        }
        
        /// <summary>
        /// Initializes a new instance of the DLTAudioService class.
        /// </summary>
        public DLTAudioService() : this(withPlayers: true)
        {
        }

        /// <summary>
        /// Test seam: without players (MediaPlayer is a WinRT object, which cannot be made off Windows)
        /// the service plays nothing; every player call already allows for a missing player.
        /// </summary>
        internal DLTAudioService(bool withPlayers)
        {
            if (withPlayers) InitializeAudioPlayers();
        }
        
        /// <summary>
        /// Initializes the stereo audio system for dichotic listening with separate players for each ear.
        /// This enables true independent stereo separation and perfect timing synchronization.
        /// </summary>
        private void InitializeAudioPlayers()
        {
            // Create left ear player with full left audio (MediaPlayer is free-threaded in WinRT)
            leftEarPlayer = new MediaPlayer();
            leftEarPlayer.AudioBalance = -1.0; // Left channel only
            leftEarPlayer.Volume = 0.8;
            leftEarPlayer.MediaEnded += OnLeftEarMediaEnded;
            leftEarPlayer.MediaFailed += OnLeftEarMediaFailed;
            
            // Create right ear player with full right audio (MediaPlayer is free-threaded in WinRT)
            rightEarPlayer = new MediaPlayer();
            rightEarPlayer.AudioBalance = 1.0; // Right channel only
            rightEarPlayer.Volume = 0.8;
            rightEarPlayer.MediaEnded += OnRightEarMediaEnded;
            rightEarPlayer.MediaFailed += OnRightEarMediaFailed;
        }
        
        /// <summary>
        /// Sets whether to use slow or fast speech files.
        /// </summary>
        /// <param name="slowSpeed">True for slow speech, false for fast.</param>
        public void SetSlowSpeed(bool slowSpeed)
        {
            isSlowSpeed = slowSpeed;
        }

        /// <summary>
        /// Sets the timing (in seconds) used to determine pair completion.
        /// </summary>
        public void SetVoiceRate(double rate)
        {
            voiceRate = rate;
        }
        
        /// <summary>
        /// Sets whether sound is enabled.
        /// </summary>
        /// <param name="enabled">True to enable sound, false to mute.</param>
        public void SetSoundEnabled(bool enabled)
        {
            isSoundEnabled = enabled;
            
            // If disabling sound, stop current playback
            if (!enabled)
            {
                StopPlayback();
            }
        }

        /// <summary>
        /// Returns true when the character is one of the digits 1-9.
        /// </summary>
        private bool IsNumber(AudioCharacter character)
        {
            char value = (char)character;
            return value >= '1' && value <= '9';
        }

        /// <summary>
        /// Selects a random audio character, excluding one if specified.
        /// Numbers (1-9) are weighted to appear 5 times more frequently than letters.
        /// </summary>
        /// <param name="excludeCharacter">Optional character to exclude from selection.</param>
        /// <returns>A randomly selected audio character with appropriate weighting.</returns>
        private AudioCharacter GetWeightedRandomCharacter(AudioCharacter? excludeCharacter = null)
        {
            // Each call rebuilds the candidate list from the enum, so removing an exclusion here
            // never affects later calls.
            var allCharacters = Enum.GetValues<AudioCharacter>().ToList();
            if (excludeCharacter.HasValue)
            {
                allCharacters.Remove(excludeCharacter.Value);
            }
            
            // Create weighted list: add each number 5 more times than letters
            var weightedCharacters = new List<AudioCharacter>(allCharacters);
            
            // Add numbers 4 more times each (total 5x weight for each number)
            var numbers = allCharacters.Where(c => IsNumber(c)).ToList();
            // With the base list holding each digit once, four extra copies give every digit five
            // entries against one per letter. With nothing excluded that is 9 × 5 = 45 digit
            // entries and 26 letter entries, so a digit is drawn about 45 / 71 ≈ 63% of the time.
            for (int i = 0; i < 4; i++)  // Add 4 more to make 5 total
            {
                weightedCharacters.AddRange(numbers);
            }
            
            // Randomize the weighted list
            var shuffled = weightedCharacters.OrderBy(x => random.Next()).ToList();
            // The shuffle does not change the odds, because the index is drawn uniformly over the
            // same multiset either way.
            return shuffled[random.Next(shuffled.Count)];
        }
        
        /// <summary>
        /// Updates the current audio file names based on random character selection.
        /// </summary>
        private void UpdateAudioFileNames()
        {
            // Extract current characters for comparison  (format: dlt_a or dlt_a_fast)
            AudioCharacter? previousLeftChar = null;
            AudioCharacter? previousRightChar = null;
            
            // Sound names have the form "dlt_" plus the character, so index 4 is the character
            // itself. An empty name, as on the first pair, leaves the previous character null, and
            // that ear is not constrained.
            if (!string.IsNullOrEmpty(currentLeftSound) && currentLeftSound.Length > 4)
            {
                char currentLeftChar = currentLeftSound[4];
                // A character with no enum match falls back to the default enum value, which is 0
                // and matches no member. The "must differ" check then never matches, so the ear is
                // not constrained.
                previousLeftChar = Enum.GetValues<AudioCharacter>().FirstOrDefault(c => (char)c == currentLeftChar);
            }
            
            if (!string.IsNullOrEmpty(currentRightSound) && currentRightSound.Length > 4)
            {
                char currentRightChar = currentRightSound[4];
                previousRightChar = Enum.GetValues<AudioCharacter>().FirstOrDefault(c => (char)c == currentRightChar);
            }
            
            // Select different random characters using weighted selection for each ear
            AudioCharacter leftChar;
            // Each ear is redrawn until it differs from what that same ear played last time, so no
            // ear hears the same character twice in a row.
            do 
            {
                leftChar = GetWeightedRandomCharacter();
            } while (previousLeftChar.HasValue && leftChar == previousLeftChar.Value);
            
            AudioCharacter rightChar;
            do 
            {
                // The right ear excludes the left ear's choice, so both ears never carry the same
                // character in one pair. This loop always ends, because more than one candidate
                // always remains.
                rightChar = GetWeightedRandomCharacter(leftChar);
            } while (previousRightChar.HasValue && rightChar == previousRightChar.Value);
            
            // Convert to audio file names with proper speed suffix
            string leftCharLower = ((char)leftChar).ToString().ToLower();
            string rightCharLower = ((char)rightChar).ToString().ToLower();
            
            if (isSlowSpeed)
            {
                // Slow: no suffix (e.g., dlt_a)
                currentLeftSound = $"dlt_{leftCharLower}";
                currentRightSound = $"dlt_{rightCharLower}";
            }
            else
            {
                // Fast: _fast suffix (e.g., dlt_a_fast)
                currentLeftSound = $"dlt_{leftCharLower}_fast";
                currentRightSound = $"dlt_{rightCharLower}_fast";
            }
        }
        
        /// <summary>
        /// Sets up the stereo audio players with the left and right channel sounds.
        /// Each ear gets its own independent MediaPlayer for perfect timing synchronization.
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        private async Task<bool> SetupAudioPlayers()
        {
            // The flags are cleared before loading, so MediaEnded events from the previous source
            // cannot count toward the new pair.
            lock (completionLock)
            {
                leftEarFinished = false;
                rightEarFinished = false;
            }
            
            try
            {
                // Prepare both audio sources independently for perfect synchronization
                string basePath = isSlowSpeed ? "Assets/PBM Assets/Audio/DLT/Game Scene Sounds/Slow Voices/" : "Assets/PBM Assets/Audio/DLT/Game Scene Sounds/Fast Voices/";
                
                // This relies on the "dlt_X" naming from UpdateAudioFileNames. Digits go in the
                // Numbers folder and everything else in Letters.
                bool leftIsNumber = Char.IsDigit(currentLeftSound[4]);
                bool rightIsNumber = Char.IsDigit(currentRightSound[4]);
                
                string leftPath = basePath + (leftIsNumber ? "Numbers/" : "Letters/") + currentLeftSound + ".wav";
                string rightPath = basePath + (rightIsNumber ? "Numbers/" : "Letters/") + currentRightSound + ".wav";
                
                // Create MediaSources for both ears
                var leftUri = ResolveAssetUri("ms-appx:///" + leftPath);
                // If either load throws, the method returns false and the retry loop picks a fresh
                // pair. The left player may already hold its new source at that point.
                await LoadMediaForPlayer(leftEarPlayer, leftUri, leftPath);

                var rightUri = ResolveAssetUri("ms-appx:///" + rightPath);
                await LoadMediaForPlayer(rightEarPlayer, rightUri, rightPath);
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task LoadMediaForPlayer(MediaPlayer? player, Uri uri, string path)
        {
            if (player == null)
            {
                return;
            }
            // The old source is released before a new one is assigned, so each pair's decoder is
            // freed instead of piling up.
            ReleasePlayerSource(player);

            // ResolveAssetUri turns ms-appx paths into file URIs, so this branch is the normal
            // path. If opening the storage file fails, it falls back to loading straight from the
            // URI.
            if (uri.IsFile)
            {
                try
                {
                    var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(uri.LocalPath);
                    if (player != null)
                    {
                        player.Source = MediaSource.CreateFromStorageFile(file);
                    }
                }
                catch
                {
                    if (player != null)
                    {
                        player.Source = MediaSource.CreateFromUri(uri);
                    }
                }
            }
            else
            {
                if (player != null)
                {
                    player.Source = MediaSource.CreateFromUri(uri);
                }
            }

            if (player != null)
            {
                // The position is rewound so the player starts from the beginning even if it is
                // reused after a pause.
                player.Position = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Disposes the current MediaSource on a player (if any) and detaches it, so the
        /// native decoder handle is released rather than leaking across plays and dispose.
        /// </summary>
        private static void ReleasePlayerSource(MediaPlayer player)
        {
            if (player == null)
            {
                return;
            }
            try
            {
                if (player.Source is IDisposable disposableSource)
                {
                    // Detach first so the player stops referencing the disposed source.
                    player.Source = null;
                    // This only runs when the source is disposable. A source that is not
                    // disposable stays attached until it is replaced.
                    disposableSource.Dispose();
                }
            }
            catch (Exception)
            {
                // Source may already be in a failed state; ignore.
            }
        }

        /// <summary>
        /// Aborts a pair that was announced but will never complete (media failure,
        /// last ear short, playback stopped mid-pair). If the pair was already
        /// completed, this is a no-op.
        /// </summary>
        private void AbortAnnouncedPair()
        {
            bool wasAnnounced;
            // The flag is read and cleared under the lock, so when both ears fail,
            // OnSoundPairAborted fires only once for the pair.
            lock (completionLock)
            {
                wasAnnounced = pairAnnounced;
                pairAnnounced = false;
            }
            if (wasAnnounced)
            {
                OnSoundPairAborted?.Invoke();
            }
        }

        /// <summary>
        /// Returns true when <paramref name="generation"/> still matches the current
        /// session generation. Used by async continuations to skip work that was
        /// queued before a Stop/Replay cycle.
        /// </summary>
        private bool IsCurrentGeneration(int generation)
        {
            lock (completionLock)
            {
                return generation == playbackGeneration;
            }
        }

        private static Uri ResolveAssetUri(string assetPath)
        {
            // MediaSource.CreateFromUri cannot handle ms-appx URIs from unpackaged WinUI apps.
            // Map them to the output directory so the file can be found at runtime.
            try
            {
                if (assetPath.StartsWith("ms-appx:///", StringComparison.OrdinalIgnoreCase))
                {
                    var relativePath = assetPath.Substring("ms-appx:///".Length).Replace('/', System.IO.Path.DirectorySeparatorChar);
                    var fullPath = System.IO.Path.Combine(AppContext.BaseDirectory, relativePath);
                    return new Uri(fullPath);
                }

                if (Uri.TryCreate(assetPath, UriKind.Absolute, out var absoluteUri) && absoluteUri.IsAbsoluteUri)
                {
                    return absoluteUri;
                }

                var fallbackPath = System.IO.Path.Combine(AppContext.BaseDirectory, assetPath);
                return new Uri(fallbackPath);
            }
            catch (Exception)
            {
                // Last resort: return something the app can fail on gracefully.
                return new Uri(AppContext.BaseDirectory);
            }
        }
        
        /// <summary>
        /// Plays the audio simultaneously in both ears with perfect timing synchronization.
        /// Each ear starts at exactly the same moment using independent stereo channels.
        /// </summary>
        private void PlayEarAudio()
        {
            // This guard means a disabled, stopped or disposed service never announces a pair, so
            // OnSoundPairStarting is always followed by either completion or an abort.
            if (!isSoundEnabled || !isPlaying || isDisposed || leftEarPlayer == null || rightEarPlayer == null)
            {
                return;
            }
            
            try
            {
                // This reads index 4 without a length check. It depends on the sound names having
                // been set by a successful load.
                bool leftIsNumber = Char.IsDigit(currentLeftSound[4]);
                bool rightIsNumber = Char.IsDigit(currentRightSound[4]);

                // Announce the upcoming pair BEFORE playback so consumers can
                // snapshot only this presentation of the response window.
                lock (completionLock)
                {
                    pairAnnounced = true;
                }
                // The pair is announced before Play, so consumers record the trial before any
                // audio can end and trigger OnSoundPairComplete.
                OnSoundPairStarting?.Invoke(currentLeftSound, currentRightSound, leftIsNumber, rightIsNumber);
                
                // Start both players simultaneously for perfect synchronization
                if (leftEarPlayer != null && rightEarPlayer != null && !isDisposed)
                {
                    leftEarPlayer.Play();
                    rightEarPlayer.Play();
                }
            }
            catch (Exception)
            {
                // On error, the pair never started. Abort the announcement and
                // force both flags so the session doesn't stall.
                AbortAnnouncedPair();
                // Both flags are forced to true so that CheckBothPlayersFinished schedules the
                // next pair instead of the session waiting forever.
                lock (completionLock)
                {
                    leftEarFinished = true;
                    rightEarFinished = true;
                }
                CheckBothPlayersFinished();
            }
        }
        
        /// <summary>
        /// Handles left ear playback completion.
        /// </summary>
        private void OnLeftEarMediaEnded(MediaPlayer sender, object args)
        {
            // This flag is set outside the lock, unlike the resets. The lock in
            // CheckBothPlayersFinished is what makes the next pair start only once.
            leftEarFinished = true;
            CheckBothPlayersFinished();
        }
        
        /// <summary>
        /// Handles right ear playback completion.
        /// </summary>
        private void OnRightEarMediaEnded(MediaPlayer sender, object args)
        {
            rightEarFinished = true;
            CheckBothPlayersFinished();
        }
        
        /// <summary>
        /// Handles left ear playback failure.
        /// </summary>
        private void OnLeftEarMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
        {
            // A failed ear still counts as finished. That way the other ear's MediaEnded, or a
            // second failure, still moves the session on to the next pair.
            AbortAnnouncedPair();
            leftEarFinished = true;
            CheckBothPlayersFinished();
        }
        
        /// <summary>
        /// Handles right ear playback failure.
        /// </summary>
        private void OnRightEarMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
        {
            AbortAnnouncedPair();
            rightEarFinished = true;
            CheckBothPlayersFinished();
        }
        
        /// <summary>
        /// Checks if both ear players have finished and triggers appropriate actions.
        /// Handles the response timer and schedules the next sound pair.
        /// </summary>
        private void CheckBothPlayersFinished()
        {
            int thisGeneration;
            lock (completionLock)
            {
                // The flags are tested and reset inside one lock. That way, when MediaEnded
                // arrives for both ears at once, only one caller goes on to schedule the next
                // pair.
                if (!leftEarFinished || !rightEarFinished || !isPlaying || isDisposed)
                {
                    return;
                }
                
                leftEarFinished = false; // Reset flags for next pair
                rightEarFinished = false;
                pairAnnounced = false;
                // The generation is captured here and checked after every await below.
                // StopPlayback bumps it, which turns this continuation into a no-op.
                thisGeneration = playbackGeneration;
            }
            
            // Both ears finished - now start the response timer after a brief pause
            Task.Run(async () =>
            {
                if (isDisposed) return; // Early exit if disposed

                // Wait for the voice rate time before checking for response
                await Task.Delay((int)(voiceRate * 1000));

                // Abort the response wait if a Stop/Replay cycle happened while we
                // waited. Without this check, a stale callback could fire the next
                // pair into an already-stopped session.
                if (!IsCurrentGeneration(thisGeneration))
                {
                    return;
                }

                // Check for missed response if we're still playing
                if (isPlaying && !isDisposed)
                {
                    // The missed-response check runs before the next pair is loaded, so a late
                    // answer is judged against the pair that just played.
                    OnCheckForMissedResponse?.Invoke();
                    if (OnTrialGapAsync != null)
                    {
                        try
                        {
                            await OnTrialGapAsync();
                        }
                        catch (Exception)
                        {
                            // Failures in the pacing hook are ignored.
                        }
                    }
                    // The pacing hook may wait for a long time, so the generation is checked again
                    // before any new audio is loaded.
                    if (!IsCurrentGeneration(thisGeneration))
                    {
                        return;
                    }

                    // Load next pair with retry capability
                    bool audioLoaded = await LoadNextPairWithRetryAsync();
                    if (!IsCurrentGeneration(thisGeneration))
                    {
                        return;
                    }
                    
                    if (audioLoaded && !isDisposed)
                    {
                        // Success: announce the new pair and start playback.
                        consecutiveLoadFailures = 0;
                        // OnSoundPairComplete fires only after the next pair has loaded, right
                        // before it plays. Nothing fires for a pair whose successor failed to
                        // load.
                        OnSoundPairComplete?.Invoke();
                        PlayEarAudio();
                    }
                    else if (!isDisposed && isPlaying)
                    {
                        // Load retry exhausted (after 3 attempts). Abort the announced
                        // pair, then either bail out (after too many cumulative failures)
                        // or reset flags and retry on the next cycle.
                        consecutiveLoadFailures++;
                        AbortAnnouncedPair();

                        // With a limit of 30 and up to 3 load attempts per cycle, at most 90 pair
                        // loads are tried before the service stops itself. isPlaying is left false
                        // and no event is raised.
                        if (consecutiveLoadFailures >= MaxConsecutiveLoadFailures)
                        {
                            // Stop burning CPU: something is wrong with audio loading
                            // (permissions, missing assets) and it isn't going to heal.
                            isPlaying = false;
                            return;
                        }

                        lock (completionLock)
                        {
                            leftEarFinished = true;
                            rightEarFinished = true;
                        }
                        // Note: This will create another async Task, but that's handled by the generation check
                        CheckBothPlayersFinished();
                    }
                }
            });
        }
        
        /// <summary>
        /// Loads next pair with retry capability to prevent stopping on load failures.
        /// </summary>
        /// <returns>Task indicating success or failure of loading with retries.</returns>
        private async Task<bool> LoadNextPairWithRetryAsync()
        {
            int attempt = 1;
            // Each attempt draws a new random pair, so one missing asset does not block the same
            // pair three times.
            while (attempt <= 3)
            {
                // Check abort conditions
                if (isDisposed || !isPlaying)
                {
                    return false;
                }
                
                UpdateAudioFileNames();
                
                // Try to load
                if (await SetupAudioPlayers())
                {
                    return true; // Success!
                }
                attempt++;
            }
            return false; // All retries failed
        }
        
        /// <summary>
        /// Starts the DLT audio playback using timer-based approach.
        /// </summary>
        public async Task StartPlayback()
        {
            // A second call while playing is ignored. isPlaying is set before the awaits below, so
            // callers that overlap cannot both start.
            if (isPlaying) return;
            
            isPlaying = true;
            consecutiveLoadFailures = 0;

            // If the first pair cannot load, the service resets isPlaying to false. This lets
            // StartPlayback be called again.
            if (await LoadNextPairWithRetryAsync())
            {
                PlayEarAudio();
            }
            else
            {
                isPlaying = false;
            }
        }
        
        /// <summary>
        /// Stops the current audio playback.
        /// </summary>
        public void StopPlayback()
        {
            isPlaying = false;

            // Invalidate in-flight async continuations (response timeout, load retry)
            // so they don't fire into this (possibly restarted or disposed) session.
            // Also discard any audio source that was announced but never completed.
            lock (completionLock)
            {
                // Bumping the generation turns every pending continuation into a no-op, including
                // ones already waiting in Task.Delay. Clearing pairAnnounced here does not raise
                // OnSoundPairAborted.
                playbackGeneration++;
                pairAnnounced = false;
            }
            
            try
            {
                // Reset MediaPlayer positions for fresh playback
                leftEarPlayer?.Pause();
                rightEarPlayer?.Pause();
                if (leftEarPlayer != null) leftEarPlayer.Position = TimeSpan.Zero;
                if (rightEarPlayer != null) rightEarPlayer.Position = TimeSpan.Zero;
            }
            catch (Exception)
            {
                // Ignore errors during stop
            }
        }
        
        /// <summary>
        /// Sets the volume for both left and right ear playback.
        /// </summary>
        /// <param name="volume">Volume level (0.0 to 1.0).</param>
        public void SetVolume(double volume)
        {
            // Clamp volume between 0.0 and 1.0
            volume = Math.Max(0.0, Math.Min(1.0, volume));
            
            if (leftEarPlayer != null)
            {
                leftEarPlayer.Volume = volume;
            }
            
            if (rightEarPlayer != null)
            {
                rightEarPlayer.Volume = volume;
            }
        }
        
        /// <summary>
        /// Gets the currently selected sound files for left and right ears.
        /// </summary>
        /// <returns>Tuple containing left ear sound, right ear sound, and whether each is a number.</returns>
        public (string leftSound, string rightSound, bool leftIsNumber, bool rightIsNumber) GetCurrentSounds()
        {
            // A non-empty name is assumed to be at least five characters long, which holds for
            // every name UpdateAudioFileNames builds.
            bool leftIsNumber = !string.IsNullOrEmpty(currentLeftSound) && Char.IsDigit(currentLeftSound[4]);
            bool rightIsNumber = !string.IsNullOrEmpty(currentRightSound) && Char.IsDigit(currentRightSound[4]);
            
            return (currentLeftSound, currentRightSound, leftIsNumber, rightIsNumber);
        }
        
        /// <summary>
        /// Disposes the audio service and releases resources.
        /// </summary>
        public void Dispose()
        {
            // isDisposed is set before stopping, so the guards in PlayEarAudio and the
            // continuations reject work during teardown.
            isDisposed = true;
            StopPlayback();
            
            // Clean up MediaPlayer instances
            if (leftEarPlayer != null)
            {
                try
                {
                    // The handlers are detached before disposing, so late MediaEnded or
                    // MediaFailed events cannot reach a half-released service.
                    leftEarPlayer.MediaEnded -= OnLeftEarMediaEnded;
                    leftEarPlayer.MediaFailed -= OnLeftEarMediaFailed;
                    // Dispose the current MediaSource explicitly so the native decoder
                    // handle is released rather than leaking across plays and dispose.
                    ReleasePlayerSource(leftEarPlayer);
                    leftEarPlayer.Dispose();
                }
                catch (Exception)
                {
                    // Ignore cleanup errors
                }
                finally
                {
                    leftEarPlayer = null;
                }
            }
            
            if (rightEarPlayer != null)
            {
                try
                {
                    rightEarPlayer.MediaEnded -= OnRightEarMediaEnded;
                    rightEarPlayer.MediaFailed -= OnRightEarMediaFailed;
                    // Dispose the current MediaSource explicitly so the native decoder
                    // handle is released rather than leaking across plays and dispose.
                    ReleasePlayerSource(rightEarPlayer);
                    rightEarPlayer.Dispose();
                }
                catch (Exception)
                {
                    // Ignore cleanup errors
                }
                finally
                {
                    rightEarPlayer = null;
                }
            }
        }
    }
}
