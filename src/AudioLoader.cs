/*
 * Keeps one persistent hidden host object that loads audio files from disk with UnityWebRequest,
 * caches the clips by path (ignoring case), and plays short previews through child AudioSources.
 * Static entry points forward to that host. Request only fills the cache, while Preview and
 * PreviewLoopEdge load on demand and then play. Both PlayPreview and PlayEdge call Halt first, so
 * a new preview replaces the old one. A counter, bumped by each preview load and by Halt, lets a
 * finished load play only if nothing newer was asked for. The playing song, its end time and the
 * saved listener pause are static, and the StopAfter and EdgeBlend coroutines clear them and call
 * GameMusic.RestorePlayback when they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace FateMusicPlayer
{
    /// <summary>
    /// Loads player audio files and plays previews of them at GameMusic.MusicScale
    /// while the game's own music playback is muted.
    /// </summary>
    internal sealed class AudioLoader : MonoBehaviour
    {
        /// <summary>
        /// Clips keyed by file path. Only a successful Load adds an entry, and Fail removes the
        /// entry for its path.
        /// </summary>
        private readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last Request for each path. Request skips a path that was asked for under 5
        /// seconds ago.
        /// </summary>
        private readonly Dictionary<string, float> requested = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last failure for each path. Request will not retry it within 10 seconds, and
        /// a successful Load removes the entry.
        /// </summary>
        private readonly Dictionary<string, float> failed = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Requests from successful loads are kept here rather than disposed, and OnDestroy
        /// disposes them.
        /// </summary>
        private readonly List<UnityWebRequest> live = new List<UnityWebRequest>();
        /// <summary>
        /// Path of the preview load in progress, or null. Together with loadingStartedAt, it stops
        /// Preview and PreviewLoopEdge from starting a second load of the same path within 1.5
        /// seconds.
        /// </summary>
        private string loadingPath;
        private float loadingStartedAt;
        /// <summary>
        /// Each preview load captures the incremented value, and Halt also increments it. A load
        /// callback plays only if its captured number still equals this field.
        /// </summary>
        private int previewRequest;
        private AudioSource previewSource;
        private AudioSource edgeTail;
        private AudioSource edgeHead;
        /// <summary>
        /// Handle of the running StopAfter or EdgeBlend coroutine, kept so Halt can stop it early.
        /// </summary>
        private Coroutine playingRoutine;

        private const float EdgeLead = 1.2f;      // seconds of the clip's ending heard before the overlap
        private const float EdgeLinger = 0.8f;    // seconds the new track plays after the overlap

        /// <summary>Repeat loop previews of the same song within this many seconds are ignored.</summary>
        private const float EdgeRepeatGap = 0.3f;

        /// <summary>
        /// Starting at -99 makes the first edge preview's time gap at least 99 seconds, so it is
        /// never taken for a repeat.
        /// </summary>
        private static float lastEdgeAt = -99f;
        private static AudioLoader host;
        private static ManualLogSource log;
        /// <summary>
        /// playingSong and playingUntil together decide IsPlaying, and every stop path resets them
        /// to null and 0.
        /// </summary>
        private static string playingSong;
        private static float playingUntil;
        private static string lastEdgeSong;
        /// <summary>
        /// Whether the AudioListener was paused before BeginAudible unpaused it, so EndAudible can
        /// pause it again.
        /// </summary>
        private static bool listenerWasPaused;

        /// <summary>
        /// Same as EnsureHost, with the returned host discarded.
        /// </summary>
        internal static void Create(ManualLogSource logger)
        {
            EnsureHost(logger);
        }

        /// <summary>
        /// A non-null logger replaces the stored one even when the host already exists; a null
        /// logger keeps the previous one. DontDestroyOnLoad lets the host survive scene loads, and
        /// OnDestroy clears host so the next call builds a new one.
        /// </summary>
        internal static AudioLoader EnsureHost(ManualLogSource logger)
        {
            if (logger != null) log = logger;
            if (host != null) return host;
            var go = new GameObject("FATE Music Player audio");
            UnityEngine.Object.DontDestroyOnLoad(go);
            host = go.AddComponent<AudioLoader>();
            if (log != null) log.LogInfo("Audio host ready for previews.");
            return host;
        }

        internal static AudioLoader Host { get { return host; } }

        /// <summary>Returns the already-loaded clip for a path, or null.</summary>
        internal static AudioClip Cached(string path)
        {
            // Returns null when there is no host or the path is empty, before any dictionary
            // lookup.
            if (host == null || string.IsNullOrEmpty(path)) return null;
            AudioClip clip;
            return host.cache.TryGetValue(path, out clip) ? clip : null;
        }

        /// <summary>Begins loading a file in the background.</summary>
        internal static void Request(string path)
        {
            // Checks run in order: cached, asked for under 5 s ago, failed under 10 s ago. For
            // example, a path requested at t=3 that failed at t=4 is refused at t=9, because the
            // failure is 5 s old even though the request is 6 s old.
            if (host == null || string.IsNullOrEmpty(path)) return;
            if (host.cache.ContainsKey(path)) return;
            float last;
            if (host.requested.TryGetValue(path, out last) && Time.unscaledTime - last < 5f) return;
            float at;
            if (host.failed.TryGetValue(path, out at) && Time.unscaledTime - at < 10f) return;
            host.requested[path] = Time.unscaledTime;
            // A null callback means the clip only goes into the cache and nothing plays.
            host.StartCoroutine(host.Load(path, null));
        }

        /// <summary>True while this exact song's preview is the thing playing.</summary>
        internal static bool IsPlaying(string songId)
        {
            // IsPlaying is true only while the ids match by string equality and the current time
            // is before playingUntil.
            return songId != null && playingSong == songId && Time.unscaledTime < playingUntil;
        }

        internal static void StopPreview()
        {
            if (host != null) host.Halt();
        }

        /// <summary>Previews an already-loaded clip; skips the loading step.</summary>
        internal static void PreviewClip(string songId, AudioClip clip, float seconds)
        {
            // The clip goes straight to PlayPreview without being added to the cache.
            if (clip == null) return;
            AudioLoader host = EnsureHost(null);
            if (host == null) return;
            host.PlayPreview(songId, clip, seconds);
        }

        internal static void Preview(string songId, string path, float seconds)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (EnsureHost(null) == null) return;
            AudioClip clip = Cached(path);
            if (clip != null)
            {
                host.PlayPreview(songId, clip, seconds);
                return;
            }
            // A load of this same path has just been started; do not start another.
            if (host.loadingPath == path && Time.unscaledTime - host.loadingStartedAt < 1.5f) return;
            // Records the path and start time for the 1.5-second duplicate check, then takes a new
            // request number for the callback to compare against.
            host.loadingPath = path;
            host.loadingStartedAt = Time.unscaledTime;
            int request = ++host.previewRequest;
            host.StartCoroutine(host.Load(path, delegate(AudioClip loaded)
            {
                // Any later preview load or Halt changes previewRequest, which makes this callback
                // stale. A failed load passes null, so nothing plays.
                if (loaded != null && host.previewRequest == request) host.PlayPreview(songId, loaded, seconds);
            }));
        }

        /// <summary>
        /// With no clip given, uses the cached one or starts a load whose callback calls this
        /// method again with the loaded clip, so the repeat check and PlayEdge only run once a clip
        /// exists.
        /// </summary>
        internal static void PreviewLoopEdge(string songId, string path, AudioClip clip, float fade)
        {
            AudioLoader host = EnsureHost(null);
            if (host == null) return;
            if (clip == null)
            {
                if (string.IsNullOrEmpty(path)) return;
                AudioClip cached = Cached(path);
                if (cached != null) { clip = cached; }
                else
                {
                    if (host.loadingPath == path && Time.unscaledTime - host.loadingStartedAt < 1.5f) return;
                    host.loadingPath = path;
                    host.loadingStartedAt = Time.unscaledTime;
                    int request = ++host.previewRequest;
                    host.StartCoroutine(host.Load(path, delegate(AudioClip loaded)
                    {
                        if (loaded != null && host.previewRequest == request) PreviewLoopEdge(songId, path, loaded, fade);
                    }));
                    return;
                }
            }
            // Ignore a repeat for the same song right after the last one.
            if (songId == lastEdgeSong && Time.unscaledTime - lastEdgeAt < EdgeRepeatGap) return;
            lastEdgeSong = songId;
            lastEdgeAt = Time.unscaledTime;
            host.PlayEdge(songId, clip, fade);
        }

        /// <summary>
        /// Halt runs first so the previous preview is stopped and its listener pause restored
        /// before BeginAudible records the pause state again. Reversing that order would record the
        /// unpaused state and lose the original pause.
        /// </summary>
        private void PlayPreview(string songId, AudioClip clip, float seconds)
        {
            Halt();
            if (previewSource == null) previewSource = NewSource("FATE Music Player preview");
            previewSource.clip = clip;
            previewSource.loop = false;
            GameMusic.Route(previewSource);
            previewSource.volume = GameMusic.MusicScale;
            GameMusic.MutePlayback();
            BeginAudible();
            // If setting the playback position throws, the exception is swallowed and Play still
            // runs.
            try { previewSource.time = 0f; } catch { }
            previewSource.Play();
            playingSong = songId;
            // The same 0.5-second floor as StopAfter keeps IsPlaying in step with the actual stop.
            // For example, seconds=0.2 gives 0.5.
            playingUntil = Time.unscaledTime + Mathf.Max(0.5f, seconds);
            playingRoutine = StartCoroutine(StopAfter(seconds));
            if (log != null) log.LogInfo("Preview: " + clip.name + " (" + clip.length.ToString("0.0") + "s) for " + Format(seconds) + "s");
        }

        private void PlayEdge(string songId, AudioClip clip, float fade)
        {
            Halt();
            if (edgeTail == null) edgeTail = NewSource("FATE Music Player loop tail");
            if (edgeHead == null) edgeHead = NewSource("FATE Music Player loop head");
            GameMusic.Route(edgeTail);
            GameMusic.Route(edgeHead);

            float length = clip.length;
            // The overlap is limited to half the clip. For example, length 2 with fade 5 gives
            // fade 1.
            fade = Mathf.Clamp(fade, 0f, Mathf.Max(0f, length * 0.5f));

            // Play the last moments of the clip, then crossfade into its start
            // so the loop point can be heard.
            float tailStart = Mathf.Max(0f, length - fade - EdgeLead);
            // For length 10 and fade 2: tailStart = 10-2-1.2 = 6.8, tailFor = 1.2 and linger =
            // min(0.8, 2) = 0.8, so playingUntil is now + 4.0. The tail stops being heard alone at
            // length - fade, leaving exactly fade seconds for the overlap.
            float tailFor = Mathf.Max(0.05f, length - fade - tailStart);
            // With fade 0, linger = min(0.8, 0.2) = 0.2 seconds.
            float linger = Mathf.Min(EdgeLinger, Mathf.Max(0.2f, fade));

            GameMusic.MutePlayback();
            BeginAudible();
            playingSong = songId;
            playingUntil = Time.unscaledTime + tailFor + fade + linger;
            playingRoutine = StartCoroutine(EdgeBlend(clip, fade, tailStart, tailFor, linger));
            if (log != null) log.LogInfo("Loop blend: " + clip.name + " (clip " + length.ToString("0.0") + "s, overlap " + fade.ToString("0.0") + "s)");
        }

        private IEnumerator EdgeBlend(AudioClip clip, float fade, float tailStart, float tailFor, float linger)
        {
            // Volume is read once here; Update refreshes only previewSource, so later MusicScale
            // changes do not reach the edge sources.
            float vol = GameMusic.MusicScale;

            edgeTail.clip = clip;
            edgeTail.loop = false;
            edgeTail.volume = vol;
            // If the seek throws, playback starts from the beginning instead.
            try { edgeTail.time = tailStart; } catch { edgeTail.time = 0f; }
            edgeTail.Play();

            float tailEnd = Time.unscaledTime + tailFor;
            while (Time.unscaledTime < tailEnd) yield return null;

            edgeHead.clip = clip;
            edgeHead.loop = false;
            // With no overlap, the head starts at full volume and the ramp below is skipped.
            edgeHead.volume = fade <= 0.001f ? vol : 0f;
            try { edgeHead.time = 0f; } catch { }
            edgeHead.Play();

            if (fade > 0.001f)
            {
                float start = Time.unscaledTime;
                for (;;)
                {
                    // Linear crossfade in unscaled time. For example, with fade 2 at 0.5 s, k =
                    // 0.25, so the head is at 0.25·vol and the tail at 0.75·vol.
                    float k = (Time.unscaledTime - start) / fade;
                    if (k >= 1f) break;
                    edgeHead.volume = vol * k;
                    edgeTail.volume = vol * (1f - k);
                    yield return null;
                }
            }
            // The loop exits at k ≥ 1 without a final volume update, so the tail is stopped and
            // the head set to full volume here.
            edgeTail.Stop();
            edgeHead.volume = vol;

            // Let the start play briefly before stopping.
            float end = Time.unscaledTime + linger;
            while (Time.unscaledTime < end) yield return null;
            edgeHead.Stop();

            // Same cleanup as StopAfter.
            playingSong = null;
            playingUntil = 0f;
            GameMusic.RestorePlayback();
            EndAudible();
            playingRoutine = null;
        }

        private IEnumerator StopAfter(float seconds)
        {
            // Waits in unscaled time with a 0.5-second floor, then stops the preview and resets
            // the shared state.
            float end = Time.unscaledTime + Mathf.Max(0.5f, seconds);
            while (Time.unscaledTime < end) yield return null;
            if (previewSource != null) previewSource.Stop();
            playingSong = null;
            playingUntil = 0f;
            GameMusic.RestorePlayback();
            EndAudible();
            playingRoutine = null;
        }

        private void Halt()
        {
            // Incrementing previewRequest makes every pending preview load callback stale,
            // including those from Preview and PreviewLoopEdge.
            previewRequest++;
            if (playingRoutine != null) { StopCoroutine(playingRoutine); playingRoutine = null; }
            if (previewSource != null) previewSource.Stop();
            if (edgeTail != null) edgeTail.Stop();
            if (edgeHead != null) edgeHead.Stop();
            playingSong = null;
            playingUntil = 0f;
            // Runs even when nothing was playing. EndAudible only re-pauses if BeginAudible had
            // found the listener paused.
            GameMusic.RestorePlayback();
            EndAudible();
        }

        // Unpause the listener for the preview and put the pause back afterwards.
        private static void BeginAudible()
        {
            // Records the pause state, then unpauses the listener.
            listenerWasPaused = AudioListener.pause;
            if (AudioListener.pause) AudioListener.pause = false;
        }

        private static void EndAudible()
        {
            if (listenerWasPaused) AudioListener.pause = true;
            // Clearing the flag stops a second EndAudible call (for example Halt after a coroutine
            // has already ended) from pausing again.
            listenerWasPaused = false;
        }

        private void Update()
        {
            if (playingSong == null) return;
            // While a preview plays, this undoes any pause set by other code every frame and keeps
            // the single preview source at MusicScale.
            if (AudioListener.pause) AudioListener.pause = false;
            if (previewSource != null) previewSource.volume = GameMusic.MusicScale;
        }

        private AudioSource NewSource(string name)
        {
            var go = new GameObject(name);
            // Parenting to the host means the source is destroyed with it. A spatialBlend of 0
            // makes the sound fully 2D.
            go.transform.SetParent(transform, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;
            return source;
        }

        private IEnumerator Load(string path, Action<AudioClip> done)
        {
            // Unknown extensions are rejected before any request. Every exit of Load calls done
            // with the clip, or with null on failure.
            AudioType type = AudioTypeFor(path);
            if (type == AudioType.UNKNOWN)
            {
                if (log != null) log.LogWarning("Unsupported audio file: " + path);
                Fail(path);
                if (done != null) done(null);
                yield break;
            }

            // Turns the absolute path into a file URI for UnityWebRequest.
            string uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, type);
            yield return request.SendWebRequest();

            if (request.error != null)
            {
                if (log != null) log.LogWarning("Could not read " + path + ": " + request.error + " (will try again in 10s)");
                Fail(path);
                request.Dispose();
                if (done != null) done(null);
                yield break;
            }

            // A missing handler or a missing clip is treated as a failure.
            DownloadHandlerAudioClip handler = request.downloadHandler as DownloadHandlerAudioClip;
            AudioClip clip = handler == null ? null : handler.audioClip;
            if (clip == null)
            {
                if (log != null) log.LogWarning("No audio in " + path + " (will try again in 10s)");
                Fail(path);
                request.Dispose();
                if (done != null) done(null);
                yield break;
            }

            // The clip is named after the file name without its extension, which the log lines
            // use.
            clip.name = Path.GetFileNameWithoutExtension(path);
            cache[path] = clip;
            failed.Remove(path);
            live.Add(request);
            // Clears the in-progress marker so a new preview of this path can start a load.
            FinishLoading(path);
            if (done != null) done(clip);
        }

        private void Fail(string path)
        {
            cache.Remove(path);
            // Stamps the failure time used by Request's 10-second gate.
            failed[path] = Time.unscaledTime;
            FinishLoading(path);
        }

        private void FinishLoading(string path)
        {
            // Clears loadingPath only when it names this path, so a different load finishing
            // leaves a newer marker in place.
            if (string.Equals(loadingPath, path, StringComparison.OrdinalIgnoreCase)) loadingPath = null;
        }

        private static string Format(float seconds)
        {
            return seconds.ToString("0.0");
        }

        /// <summary>
        /// Restores playback and the listener, disposes the kept requests and clears host so
        /// EnsureHost builds a fresh one.
        /// </summary>
        private void OnDestroy()
        {
            GameMusic.RestorePlayback();
            EndAudible();
            foreach (UnityWebRequest r in live) if (r != null) r.Dispose();
            live.Clear();
            host = null;
        }

        internal static AudioType AudioTypeFor(string path)
        {
            // The extension is lowercased, so ".OGG" also matches. Anything else, including no
            // extension, maps to UNKNOWN, which Load rejects.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                case ".mp3": return AudioType.MPEG;
                case ".aiff": case ".aif": return AudioType.AIFF;
                default: return AudioType.UNKNOWN;
            }
        }
    }
}
