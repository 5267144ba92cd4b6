using System;
using UnityEngine;

namespace FateMusicPlayer
{
    /// <summary>
    /// Plays one audio file over and over by itself, without the game's music
    /// underneath.
    ///
    /// The loop is handled here instead of by AudioSource.loop: optionally
    /// crossfade at the end between two sources, or jump back to the start.
    /// </summary>
    internal sealed class LoopPlayer : MonoBehaviour
    {
        // ---- Singleton host --------------------------------------------------
        private static LoopPlayer host;

        private AudioSource first;
        private AudioSource second;
        private AudioClip clip;
        private float level = 1f;
        private float fade;
        private int active;
        private bool fading;
        private float fadeStartedAt;

        /// <summary>True mutes it while a preview plays.</summary>
        private bool silenced;

        /// <summary>
        /// Starts playing <paramref name="clip"/> in a loop, replacing whatever
        /// was playing.  <paramref name="fadeSeconds"/> is the crossfade; 0 for a
        /// hard cut at the end.
        /// </summary>
        internal static void Play(AudioClip clip, float volume, float fadeSeconds)
        {
            if (clip == null) return;

            if (host == null)
            {
                GameObject holder = new GameObject("FATE Music Player loop");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                host = holder.AddComponent<LoopPlayer>();
                host.first = host.NewSource("loop A");
                host.second = host.NewSource("loop B");
            }

            host.clip = clip;
            host.level = Mathf.Clamp01(volume);
            // Capped at half the clip so the fade starts after the midpoint; a 30 s clip with a 20
            // s request fades for 15 s. A clip shorter than that still gets at most half its
            // length.
            host.fade = Mathf.Clamp(fadeSeconds, 0f, Mathf.Max(0f, clip.length * 0.5f));
            // Reset to source A with no fade in flight, so Update starts from a known pair
            // whatever the previous loop was doing.
            host.active = 0;
            host.fading = false;
            host.silenced = false;

            // Both sources are routed on every Play, not only when created, so either one can be
            // the active source after a swap.
            GameMusic.Route(host.first);
            GameMusic.Route(host.second);

            host.first.Stop();
            host.second.Stop();
            host.first.clip = clip;
            // Loop stays off because Update does the wrap itself; with loop on, the source would
            // restart on its own and the crossfade would never begin.
            host.first.loop = false;
            host.first.volume = host.Effective;
            host.first.time = 0f;
            host.first.Play();
        }

        /// <summary>Stops looping and silences the player.</summary>
        internal static void Stop()
        {
            if (host == null) return;
            host.clip = null;
            host.fading = false;
            host.first.Stop();
            host.second.Stop();
        }

        /// <summary>Whether a loop is currently running.</summary>
        internal static bool Running
        {
            get { return host != null && host.clip != null; }
        }

        /// <summary>Mutes the loop source without stopping it, while a preview plays.</summary>
        internal static void SetSilenced(bool value)
        {
            if (host == null) return;
            host.silenced = value;
            // Mute what is playing right now rather than waiting for the next frame tick.
            if (host.first != null) host.first.volume = value ? 0f : host.Effective;
            // The second source is zeroed outright; Update returns early while silenced, so
            // nothing raises it again until the mute is lifted.
            if (host.second != null) host.second.volume = 0f;
        }

        private float Effective
        {
            // Multiplied by the game's music scale every time it is read, so changes to the game's
            // music volume reach the loop on the next frame.
            get { return level * GameMusic.MusicScale; }
        }

        // ---- Implementation ---------------------------------------------------
        private AudioSource NewSource(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 0f; // 2D music
            // Routed to the game's music group from Play() — both sources.
            return src;
        }

        private void Update()
        {
            // No volume writes happen while silenced, so the zero set in SetSilenced holds until
            // it is cleared.
            if (clip == null || silenced) return;

            AudioSource cur = active == 0 ? first : second;
            AudioSource next = active == 0 ? second : first;

            if (!fading)
            {
                cur.volume = Effective;
                float left = clip.length - cur.time;
                // Nothing happens until the remaining time drops to the fade length, or the source
                // has stopped at the clip's end; with a 4 s fade on a 60 s clip the handover begins
                // at 56 s.
                if (left > fade && cur.isPlaying) return;

                // A fade this short counts as none, which also keeps the division by fade below
                // away from zero.
                if (fade <= 0.001f)
                {
                    // Hard cut: start over at the end.
                    cur.time = 0f;
                    cur.Play();
                    return;
                }

                // Start the other source now and ride the crossfade out.
                next.clip = clip;
                next.loop = false;
                next.time = 0f;
                next.volume = 0f;
                next.Play();
                fading = true;
                // Unscaled time keeps the fade running when the game's time scale is slowed or
                // paused.
                fadeStartedAt = Time.unscaledTime;
                return;
            }

            // Fraction of the fade that has passed; 1.5 s into a 3 s fade gives t = 0.5, so both
            // sources sit at half volume.
            float t = (Time.unscaledTime - fadeStartedAt) / fade;
            if (t >= 1f)
            {
                cur.Stop();
                cur.volume = 0f;
                next.volume = Effective;
                // Swaps which source is current; the finished one is stopped and becomes the next
                // source for the following loop.
                active = 1 - active;
                fading = false;
                return;
            }

            float v = Effective;
            next.volume = v * t;
            cur.volume = v * (1f - t);
        }

        private void OnDestroy()
        {
            host = null;
        }
    }
}
