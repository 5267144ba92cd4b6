/*
 * BepInEx plugin entry point. Awake binds an Enabled setting mirrored into a static flag and
 * starts the audio host, library, mod-menu bridge and music runtime in that order. Each frame it
 * ticks the runtime and draws the most recent toast message.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FateMusicPlayer
{
    [BepInPlugin(Guid, "FATE Music Player", Version)]
    [BepInDependency("examplemods.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class FateMusicPlayerPlugin : BaseUnityPlugin
    {
        internal const string Guid = "garrerel.musicplayer";
        internal const string Version = "0.4.3";

        /// <summary>
        /// Logger exposed statically for other classes.
        /// </summary>
        internal static ManualLogSource LogSource;

        /// <summary>The one-line message most recently passed to Toast.</summary>
        internal static string LastToast;
        internal static float LastToastAt;
        /// <summary>
        /// Starts true; Awake then sets it from the config value, and the SettingChanged handler
        /// keeps it in sync.
        /// </summary>
        internal static bool ModEnabled = true;
        /// <summary>How long a message stays on screen.</summary>
        private const float ToastSeconds = 4f;

        private ConfigEntry<bool> enabledSetting;

        /// <summary>
        /// Only stores the text and the time. A newer call replaces the old message and restarts
        /// the display window.
        /// </summary>
        internal static void Toast(string message)
        {
            LastToast = message;
            LastToastAt = Time.unscaledTime;
        }

        private void Awake()
        {
            LogSource = Logger;
            enabledSetting = Config.Bind("General", "Enabled", true,
                "Let the music player choose tracks for the slots you edited.");
            ModEnabled = enabledSetting.Value;
            enabledSetting.SettingChanged += (sender, args) => ModEnabled = enabledSetting.Value;

            AudioLoader.Create(Logger);
            // Library receives the BepInEx config folder and the folder that holds this plugin's
            // file.
            Library.Init(Paths.ConfigPath, Path.GetDirectoryName(Info.Location), Logger);
            ModMenuBridge.Init(Logger);
            MusicRuntime.Init(Logger, new Harmony(Guid));

            Logger.LogInfo("FATE Music Player " + Version + " loaded; waiting for the game's audio manager.");
        }

        // Draws the last message until its time is up.
        private void OnGUI()
        {
            // A toast sent at t=10 shows while the elapsed time is at most 4, so until t=14, and
            // disappears after that.
            if (string.IsNullOrEmpty(LastToast) || Time.unscaledTime - LastToastAt > ToastSeconds) return;
            GUI.Label(new Rect(20f, 20f, 900f, 40f), LastToast);
        }

        // Drives the music runtime once per frame.
        private void Update()
        {
            MusicRuntime.Tick();
        }
    }
}
