using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FateMusicPlayer
{
    /// <summary>
    /// The heart of the mod. Every time AudioManager.PlayMusic is about to run, this intercepts the call:
    /// it works out which songs belong in the slot that is about to play, chooses one from those that are enabled,
    /// and plays it instead - with its own loop, volume, and files behind it. When nothing custom applies, it says
    /// nothing and the game plays its own track exactly as it always has.
    /// </summary>
    static class MusicEngine
    {
        /// <summary>
        /// Game time of the last logged warning; throttled warnings are dropped until ten seconds
        /// after it. It starts ten seconds back, so the first warning is always logged.
        /// </summary>
        static float lastComplaint = -10f;

        /// <summary>
        /// The Harmony prefix on AudioManager.PlayMusic.
        /// Returns false to stop the game's own playback (only ever after the mod has handled the slot), true to let
        /// it run - which it will whenever the slot holds no usable custom song.
        /// The arguments arrive as an array so this compiles whether the game declares the third one or not.
        /// </summary>
        static bool BeforePlayMusic(object __instance, object[] __args)
        {
            try
            {
                if (!FateMusicPlayerPlugin.ModEnabled) return true;
                // Without the slot and the stop flag there is nothing to decide on, so the
                // game's own call proceeds.
                if (__args == null || __args.Length < 2) return true;

                // Convert accepts the slot whether the game passes it as an int or as an enum
                // value.
                int bucketValue = Convert.ToInt32(__args[0]);
                bool stopOthers = Convert.ToBoolean(__args[1]);

                // Any exception from here on is caught below, so a broken song or slot falls back
                // to the game's music instead of silencing it.
                return Intercept(bucketValue, stopOthers);
            }
            catch (Exception e)
            {
                // Throttled because this prefix runs on every music change; a recurring failure
                // would otherwise flood the log.
                Complain("playing music failed, falling back to vanilla: " + e.Message, throttle: true);
                return true;
            }
        }

        /// <summary>
        /// Decide what this slot plays, and play it if one of the player's own songs is involved.
        /// Returns true to let the game play its own track, false once the mod has taken over.
        /// </summary>
        internal static bool Intercept(int bucketValue, bool stopOthers)
        {
            List<Song> songs = Library.SongsForBucket(bucketValue);
            if (songs.Count == 0)
            {
                LoopPlayer.Stop();  // a previous location's loop must not carry into this one
                return true;
            }

            List<Song> enabled = songs.Where(s => s.Enabled).ToList();
            // A pinned song only counts while it is enabled; a pinned but disabled song is
            // ignored.
            Song pinned = enabled.FirstOrDefault(s => s.Selected);

            // Nothing in this slot has been touched: hand it back to the game untouched, so the library is inert
            bool anyCustom = songs.Any(s => s.IsCustom);
            // Only a slot with no custom songs, no pin and every song enabled is left to the game;
            // any one change makes the mod take it over.
            if (!anyCustom && pinned == null && enabled.Count == songs.Count)
            {
                LoopPlayer.Stop();
                return true;
            }

            // A slot with nothing left enabled is a choice the player made: silence it
            if (enabled.Count == 0)
            {
                GameMusic.StopAllMusic();
                // Recorded as silenced so the slot is known to have been handled even though
                // nothing plays.
                GameMusic.RememberSlot(bucketValue, silenced: true);
                return false;
            }

            // Random.Range with ints excludes the upper bound, so for 3 enabled songs the index is
            // 0, 1 or 2.
            Song chosen = pinned ?? enabled[UnityEngine.Random.Range(0, enabled.Count)];
            return Play(chosen, bucketValue, stopOthers);
        }

        /// <summary>Start one chosen song. False once the game must not play anything else for this call.</summary>
        static bool Play(Song chosen, int bucketValue, bool stopOthers)
        {
            AudioClip clip = chosen.GameClip;

            if (clip == null && chosen.IsCustom)
            {
                // Custom files load asynchronously; the cache is checked first so a loaded clip
                // plays at once.
                clip = AudioLoader.Cached(chosen.FilePath);
                if (clip == null)
                {
                    // The file is not loaded yet: request it and keep the game from playing its own track
                    AudioLoader.Request(chosen.FilePath);
                    if (stopOthers) GameMusic.StopAllMusic();
                    // Remembered even while loading, so the slot can be played once the file
                    // arrives; the game's track stays off meanwhile.
                    GameMusic.RememberSlot(bucketValue, silenced: false);
                    return false;
                }
            }

            if (clip == null)
            {
                // No clip to play: the game's own one plays
                LoopPlayer.Stop();
                return true;
            }

            if (stopOthers) GameMusic.StopAllMusic();

            // A loop gap of 0.01 s or less counts as none, and the song loops seamlessly on a
            // plain AudioSource below.
            if (chosen.Loop && chosen.LoopSeconds > 0.01f)
            {
                LoopPlayer.Play(clip, chosen.Volume, chosen.LoopSeconds);
                // Marked silenced because LoopPlayer, not a game music source, is producing the
                // sound.
                GameMusic.RememberSlot(bucketValue, silenced: true);
                return false;
            }

            // The gap loop from a previous song would otherwise play on top of this one.
            LoopPlayer.Stop();
            AudioSource source = GameMusic.FreeMusicSource();
            // With no free source the song cannot play, but false is still returned so the game
            // does not play its own track either.
            if (source == null) return false;

            source.clip = clip;
            source.loop = chosen.Loop;
            // AudioSource volume only takes 0 to 1; a larger stored volume is capped at 1.
            source.volume = Mathf.Clamp01(chosen.Volume);
            // Rewinds so a reused source does not resume partway through its previous clip.
            source.time = 0f;
            source.Play();

            GameMusic.RememberSlot(bucketValue, silenced: false);
            return false;
        }

        /// <summary>
        /// After the game has started the dungeon music this takes the floor over when the player has changed it,
        /// and silences the floor's own dungeon AudioSource first.
        /// </summary>
        static void AfterDungeonMusic(object __instance)
        {
            if (!FateMusicPlayerPlugin.ModEnabled) return;
            try
            {
                int bucketValue = GameMusic.DungeonMusicValue();
                // A negative value means no dungeon music slot could be read, so the floor
                // keeps its own track.
                if (bucketValue < 0) return;

                List<Song> all = Library.SongsForBucket(bucketValue);
                // Songs with neither a game clip nor a file cannot play and are left out of every
                // check below.
                List<Song> playable = all.Where(s => s.GameClip != null || !string.IsNullOrEmpty(s.FilePath)).ToList();

                if (playable.Count == 0) return;
                // Takes over only when a custom song exists or the player has disabled or pinned
                // something; otherwise the game's own track is already correct.
                bool needsWork = playable.Any(s => s.GameClip == null) || playable.Any(s => !s.Enabled || s.Selected);
                if (!needsWork) return;

                // Must come before Intercept, or the floor's source and the chosen song would play
                // together.
                GameMusic.SilenceDungeonSource(__instance);
                Intercept(bucketValue, stopOthers: true);
            }
            catch (Exception e)
            {
                // Not throttled: this runs once per floor, not on every music change.
                Complain("taking over the dungeon music failed, the floor's own track plays: " + e.Message, throttle: false);
            }
        }

        /// <summary>
        /// After the game has started the title-screen track, this replaces it when the player has changed the intro music.
        /// </summary>
        static void AfterMainMenuMusic()
        {
            if (!FateMusicPlayerPlugin.ModEnabled) return;
            try
            {
                // The intro music can span several slots, so songs from all of them are pooled.
                List<int> buckets = Library.CategorySlots("Intro Music");
                if (buckets.Count == 0) return;

                List<Song> songs = new List<Song>();
                foreach (int bucket in buckets) songs.AddRange(Library.SongsForBucket(bucket));

                List<Song> playable = songs.Where(s => s.GameClip != null || !string.IsNullOrEmpty(s.FilePath)).ToList();
                if (playable.Count == 0) return;

                bool needsWork = playable.Any(s => s.IsCustom) || playable.Any(s => !s.Enabled || s.Selected);
                if (!needsWork) return;

                List<Song> enabled = playable.Where(s => s.Enabled).ToList();
                if (enabled.Count == 0) { GameMusic.StopAllMusic(); return; }

                // While any custom intro song is enabled the choice is restricted to custom songs,
                // so the game's own title track cannot be picked.
                List<Song> custom = enabled.Any(s => s.IsCustom) ? enabled.Where(s => s.IsCustom).ToList() : enabled;
                Song chosen = custom.FirstOrDefault(s => s.Selected) ?? custom[UnityEngine.Random.Range(0, custom.Count)];

                // Stops the title track the game has just started before the replacement begins.
                GameMusic.StopAllMusic();
                Play(chosen, chosen.BucketValue, stopOthers: true);
                if (FateMusicPlayerPlugin.LogSource != null)
                    FateMusicPlayerPlugin.LogSource.LogInfo("Title music: " + chosen.Title + " (slot " + chosen.BucketValue + ").");
            }
            catch (Exception e)
            {
                Complain("taking over the title music failed, the game's own plays: " + e.Message, throttle: false);
            }
        }

        /// <summary>
        /// Whenever the game stops its music, the player's own loop stops too.
        /// </summary>
        static void BeforeGameStopsMusic()
        {
            // LoopPlayer plays outside the game's music sources, so a game-side stop would not
            // reach it.
            LoopPlayer.Stop();
        }

        internal static void Complain(string message, bool throttle)
        {
            // Only throttled warnings are limited; unthrottled ones always log and also reset the
            // timer.
            if (throttle && Time.unscaledTime - lastComplaint < 10f) return;
            lastComplaint = Time.unscaledTime;
            if (FateMusicPlayerPlugin.LogSource != null) FateMusicPlayerPlugin.LogSource.LogWarning(message);
        }
    }

    /// <summary>
    /// Installs the replacement once the game's assemblies are loaded, plus a tiny per-frame runner doing the things
    /// that need the main thread: keeping the audio loader hosted, building the library when the game's bank arrives,
    /// saving changes and updating the mod menu.
    /// </summary>
    static class MusicRuntime
    {
        static BepInEx.Logging.ManualLogSource log;
        static HarmonyLib.Harmony harmony;
        static bool patched;
        static bool scanned;
        /// <summary>
        /// Guards against a second ticker object; EnsureTicker runs from Init and on every tick.
        /// </summary>
        static bool tickerCreated;
        static float nextPatchAttempt;
        static float nextTick;
        static float nextScan;
        static int emptyScans;

        internal static void Init(BepInEx.Logging.ManualLogSource logger, HarmonyLib.Harmony instance)
        {
            log = logger;
            harmony = instance;

            EnsureTicker();

            patched = GameMusic.Patch(harmony, log);
            // Patching can fail before the game's assemblies are loaded; Tick retries every 3
            // seconds until it succeeds.
            nextPatchAttempt = Time.unscaledTime + 3f;
        }

        static void EnsureTicker()
        {
            if (tickerCreated) return;
            tickerCreated = true;

            GameObject holder = new GameObject("FATE Music Player ticker");
            // Kept across scene loads so ticking never stops when the game changes scenes.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.AddComponent<MusicTicker>();
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < nextTick) return;
            // Limits the work below to five runs a second, however many callers invoke Tick per
            // frame.
            nextTick = now + 0.2f;

            EnsureTicker();
            AudioLoader.EnsureHost(log);

            if (!patched && now >= nextPatchAttempt)
            {
                nextPatchAttempt = now + 3f;
                patched = GameMusic.Patch(harmony, log);
            }

            if (GameMusic.Manager() != null)
            {
                // The library is built once, the first time the game's audio manager exists.
                if (!scanned)
                {
                    scanned = true;
                    Library.Scan();
                    ModMenuBridge.RebuildSoon();
                    if (log != null) log.LogInfo("Music library built: " + Library.Songs.Count + " song(s) in " + Library.Categories.Count + " category(ies).");
                }
                else if (!Library.HasGameSongs && emptyScans < 30 && now >= nextScan)
                {
                    // The audio manager may exist before its bank is filled: scan again a few times
                    nextScan = now + 2f;
                    // At most 30 retries 2 seconds apart, about a minute, before giving up on the
                    // game's bank.
                    emptyScans++;
                    Library.Scan();
                    if (Library.HasGameSongs)
                    {
                        ModMenuBridge.RebuildSoon();
                        if (log != null) log.LogInfo("Music library built after the audio manager filled in: " + Library.Songs.Count + " song(s) in " + Library.Categories.Count + " category(ies).");
                    }
                }
            }

            // Saves are written here so they happen on the main thread, batched at the tick rate.
            Library.FlushSaves();
            ModMenuBridge.Tick();
        }

        internal static void AfterAudioManagerUpdate()
        {
            // Gives a second route to Tick in case the ticker object is not updating; the 0.2 s
            // gate stops double work.
            Tick();
        }

        internal static void Rescan()
        {
            // Set so the first-scan branch in Tick does not rescan after a manual rescan.
            scanned = true;
            Library.Scan();
            ModMenuBridge.RebuildSoon();
        }
    }

    sealed class MusicTicker : MonoBehaviour
    {
        void Update()
        {
            MusicRuntime.Tick();
        }
    }
}
