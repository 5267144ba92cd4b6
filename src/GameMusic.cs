/*
 * Finds FATE's audio manager, its AudioData type and that type's nested clip-name enum by name
 * through Harmony's AccessTools, caches the reflected members, and then lets the rest of the
 * plugin read the game's music list, route and mute sources, and write the manager's playback
 * bookkeeping. Bind must find the types and the core members before anything else is useful. Most
 * members check for a null manager or a null member and return an empty or null result rather than
 * throwing. Patch calls Bind and then installs Harmony hooks on the manager's play, stop and
 * update methods and on the level generator and title screen. The mixer group lookup, the saved
 * music volume and the list of muted sources are static state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace FateMusicPlayer
{
    /// <summary>
    /// Access to FATE's audio manager through reflection.
    ///
    /// The manager is read from a static field that holds it where one exists,
    /// otherwise from its static Instance property.
    /// </summary>
    internal static class GameMusic
    {
        /// <summary>
        /// Set only by Bind. It is true once the Instance property, the music list field and the
        /// channels field were all found, and from then on later Bind calls return at once without
        /// reflecting again.
        /// </summary>
        internal static bool Bound;

        /// <summary>
        /// The three types Bind resolves first. If any of them is missing, Bind stops before
        /// looking up members and leaves the member fields below null.
        /// </summary>
        private static Type managerType;
        private static Type dataType;
        private static Type clipNameType;

        /// <summary>
        /// Member handles read by the methods below. Each may be null when the game lacks that
        /// member, and the code reading them checks for that before use.
        /// </summary>
        private static PropertyInfo instanceProperty;
        private static FieldInfo instanceField;
        private static FieldInfo musicListField;
        private static FieldInfo channelsField;
        private static FieldInfo currentMusicField;
        private static FieldInfo stoppedField;
        private static FieldInfo dataClipNameField;
        private static FieldInfo dataClipsField;
        private static FieldInfo dataLoopField;
        private static FieldInfo dataVolumeField;
        private static FieldInfo dataEditorNameField;
        private static MethodInfo freeMusicSourceMethod;
        private static Type levelType;
        private static FieldInfo levelSourceField;
        private static Type menuType;
        private static FieldInfo mixerField;
        private static PropertyInfo settingsSaveProperty;
        private static FieldInfo settingsMusicVolumeField;
        /// <summary>
        /// Mixer group cache. musicGroup is the result found for the manager object held in
        /// musicGroupFor, and musicGroupTried marks that a lookup ran, so a failed lookup is not
        /// repeated until the manager object changes.
        /// </summary>
        private static AudioMixerGroup musicGroup;
        private static object musicGroupFor;
        private static bool musicGroupTried;
        /// <summary>
        /// Set after the first missing-group warning so that warning is logged once per process.
        /// </summary>
        private static bool warnedNoGroup;
        /// <summary>
        /// Kept from the last non-null log passed to Bind, for warnings raised later outside Bind.
        /// </summary>
        private static ManualLogSource logSource;
        /// <summary>
        /// Unscaled time before which MusicScale returns the cached settingsVolume instead of
        /// reading the save again.
        /// </summary>
        private static float nextSettingsRead;

        internal static Type ManagerType { get { return managerType; } }
        internal static Type ClipNameType { get { return clipNameType; } }

        /// <summary>
        /// Records the log even when already bound, so a later call can supply one. When a type is
        /// missing it returns false without touching Bound, so the call can be repeated once the
        /// game has loaded the types, and every member lookup is then redone. Example: the Instance
        /// property and music list are found but audioSourceMusicChannels is not, which gives Bound
        /// false and the layout warning.
        /// </summary>
        internal static bool Bind(ManualLogSource log)
        {
            if (log != null)
            {
                logSource = log;
            }
            if (Bound)
            {
                return true;
            }

            managerType = AccessTools.TypeByName("Tableflip.AudioManager");
            dataType = AccessTools.TypeByName("AudioData");
            // The clip-name enum is nested inside AudioData, hence the + in the reflection name.
            clipNameType = AccessTools.TypeByName("AudioData+AudioClipName");
            if (managerType == null || dataType == null || clipNameType == null)
            {
                if (log != null)
                {
                    log.LogWarning("FATE AudioManager was not found yet; music slots are unavailable.");
                }
                return false;
            }

            // The manager is published through a static Instance property; a
            // static field holding it, if found, is read instead.
            instanceProperty = FindStaticProperty(managerType, "Instance");
            // Searched for even though the property is enough for binding. When found, Manager
            // reads it in preference to the property.
            instanceField = FindInstanceField(managerType, managerType);
            musicListField = AccessTools.Field(managerType, "mAudioDataMusicList");
            channelsField = AccessTools.Field(managerType, "audioSourceMusicChannels");
            currentMusicField = AccessTools.Field(managerType, "currentMusicData");
            stoppedField = AccessTools.Field(managerType, "hasStoppedByScript");

            dataClipNameField = AccessTools.Field(dataType, "mAudioClipName");
            dataClipsField = AccessTools.Field(dataType, "mAudioClip");
            dataLoopField = AccessTools.Field(dataType, "mLoop");
            dataVolumeField = AccessTools.Field(dataType, "mVolume");
            dataEditorNameField = AccessTools.Field(dataType, "editorName");

            // Looked up with an empty parameter list so only the parameterless overload matches.
            freeMusicSourceMethod = AccessTools.Method(managerType, "GetFreeMusicAudioSource", new Type[0]);
            mixerField = AccessTools.Field(managerType, "masterMixer");
            Type saveType = AccessTools.TypeByName("Tableflip.SaveData");
            // The static SettingsSave property on the save type, searched under both visibilities.
            // Its musicVolume field feeds MusicScale when no mixer group is available.
            settingsSaveProperty = saveType == null ? null : saveType.GetProperty("SettingsSave", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            settingsMusicVolumeField = settingsSaveProperty == null ? null : AccessTools.Field(settingsSaveProperty.PropertyType, "musicVolume");
            levelType = AccessTools.TypeByName("Tableflip.LevelGenerator");
            levelSourceField = levelType == null ? null : AccessTools.Field(levelType, "audioSource");
            menuType = AccessTools.TypeByName("Tableflip.MainMenuUI");

            // The instance field, data fields, methods, and the level and menu types are optional.
            // Only these three decide whether the class counts as bound.
            Bound = instanceProperty != null
                && musicListField != null
                && channelsField != null;
            if (!Bound && log != null)
            {
                log.LogWarning("FATE AudioManager layout changed; music slots are unavailable.");
            }
            else if (Bound && log != null)
            {
                log.LogInfo("AudioManager instance read from "
                    + (instanceField != null ? "field " + instanceField.Name : "the Instance property")
                    + "; music list field " + (musicListField != null ? "found" : "missing") + ".");
            }
            return Bound;
        }

        /// <summary>
        /// Walks the base types itself because a static property declared on a base class is not
        /// returned from a derived type without FlattenHierarchy. The nearest declaration wins.
        /// </summary>
        private static PropertyInfo FindStaticProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (p != null)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the manager fresh on each call, so the result can be null before the game creates
        /// it or after it is gone. Any exception from the getter becomes null.
        /// </summary>
        internal static object Manager()
        {
            try
            {
                if (instanceField != null)
                {
                    return instanceField.GetValue(null);
                }
                return instanceProperty == null ? null : instanceProperty.GetValue(null, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Searches the type hierarchy for a static field that holds the manager.
        /// Named fields first, then any static field of the right type.
        /// </summary>
        private static FieldInfo FindInstanceField(Type type, Type instanceType)
        {
            // First pass: the whole hierarchy is checked for a field of the manager type whose
            // name contains "instance" in any case. Such a field in a base class therefore beats a
            // differently named field of that type on the derived class. Example: _Instance on a
            // base and cache on the type itself gives _Instance.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                foreach (FieldInfo f in fields)
                {
                    if (f.FieldType == instanceType && f.Name.IndexOf("instance", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return f;
                    }
                }
            }
            // Second pass, reached only when no name matched. It takes the first static field of
            // the exact manager type in reflection order, with base types searched last.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                foreach (FieldInfo f in fields)
                {
                    if (f.FieldType == instanceType)
                    {
                        return f;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the list from the manager's music array on every call, so callers see the
        /// game's current clips. Entries that are null or have no clip name are skipped. Value is
        /// the clip-name enum's integer and Name its ToString, so an entry whose enum member has
        /// value 9 yields Value 9 and that member's name. Missing optional fields default to no
        /// clips, loop on, volume 1 and no editor name.
        /// </summary>
        internal static List<BucketInfo> Buckets()
        {
            List<BucketInfo> result = new List<BucketInfo>();
            if (!Bound)
            {
                return result;
            }
            object manager = Manager();
            if (manager == null || musicListField == null)
            {
                return result;
            }
            // An unbound or absent manager, or a value that is not an array, gives an empty list
            // rather than null.
            Array list = musicListField.GetValue(manager) as Array;
            if (list == null)
            {
                return result;
            }
            foreach (object data in list)
            {
                if (data == null)
                {
                    continue;
                }
                object value = dataClipNameField == null ? null : dataClipNameField.GetValue(data);
                if (value == null)
                {
                    continue;
                }
                BucketInfo info = new BucketInfo();
                info.Value = Convert.ToInt32(value);
                info.Name = value.ToString();
                // The cast yields null when the field holds something other than an AudioClip
                // array. That case also becomes an empty array, so Clips is never null.
                info.Clips = dataClipsField == null ? new AudioClip[0] : dataClipsField.GetValue(data) as AudioClip[] ?? new AudioClip[0];
                info.Loop = dataLoopField == null || Convert.ToBoolean(dataLoopField.GetValue(data));
                info.Volume = dataVolumeField == null ? 1f : Convert.ToSingle(dataVolumeField.GetValue(data));
                info.EditorName = dataEditorNameField == null ? null : dataEditorNameField.GetValue(data) as string;
                result.Add(info);
            }
            return result;
        }

        /// <summary>
        /// Linear search over a freshly built Buckets list. Returns the first entry with that
        /// integer value, or null, including when unbound.
        /// </summary>
        internal static BucketInfo FindBucket(int value)
        {
            foreach (BucketInfo info in Buckets())
            {
                if (info.Value == value)
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// The game's Music mixer group. Routing music through it is what makes
        /// the game's music volume slider reach our music too. Found through
        /// AudioManager.masterMixer with Unity's FindMatchingGroups, and cached
        /// per manager after the first lookup. Null until the manager exists.
        /// </summary>
        internal static AudioMixerGroup MusicGroup()
        {
            object manager = Manager();
            if (manager == null)
            {
                return null;
            }
            // Cache hit when the manager object is the same as last time. Because musicGroupTried
            // stays true after the first lookup, a manager with no Music group also returns the
            // cached null here instead of searching on every call.
            if (object.ReferenceEquals(musicGroupFor, manager) && (musicGroup != null || musicGroupTried))
            {
                return musicGroup;
            }
            // A new or replaced manager resets the cache before searching again.
            musicGroupFor = manager;
            musicGroupTried = true;
            musicGroup = null;
            if (mixerField == null)
            {
                return null;
            }
            try
            {
                AudioMixer mixer = mixerField.GetValue(manager) as AudioMixer;
                if (mixer == null)
                {
                    return null;
                }
                // The first group Unity returns for the sub-path Music is used.
                AudioMixerGroup[] groups = mixer.FindMatchingGroups("Music");
                if (groups != null && groups.Length > 0)
                {
                    musicGroup = groups[0];
                }
            }
            catch
            {
                musicGroup = null;
            }
            // The warning is not repeated even when later managers also lack the group.
            if (musicGroup == null && !warnedNoGroup)
            {
                warnedNoGroup = true;
                if (logSource != null)
                {
                    logSource.LogWarning("The game's Music mixer group was not found; the in-game music volume slider cannot reach this mod's music.");
                }
            }
            return musicGroup;
        }

        /// <summary>
        /// Points a mod-created AudioSource at the game's Music group once, so
        /// it goes through the game's mixer channel and its volume slider.
        /// </summary>
        internal static void Route(AudioSource source)
        {
            // A null source, or no group found, leaves the source's current output unchanged.
            if (source == null)
            {
                return;
            }
            AudioMixerGroup group = MusicGroup();
            if (group == null)
            {
                return;
            }
            try
            {
                // Compared first so that repeated calls leave a source already on the group
                // untouched.
                if (source.outputAudioMixerGroup != group)
                {
                    source.outputAudioMixerGroup = group;
                }
            }
            catch
            {
                // The source may already be destroyed; leave it.
            }
        }

        /// <summary>
        /// The music volume for this mod's own ticker to apply while nothing is
        /// routed through the mixer group above, read from the saved settings.
        /// </summary>
        internal static float MusicScale
        {
            // Returns 1 whenever the Music group exists, so the scale is not applied on top of the
            // mixer. Otherwise it reads the saved musicVolume at most every 0.25 seconds of
            // unscaled time and clamps it to 0..1. A missing save or field, or a failed read,
            // keeps the last value, which starts at 1. Example: a saved 1.4 gives 1, and a saved
            // 0.3 gives 0.3 until the next read.
            get
            {
                if (MusicGroup() != null)
                {
                    return 1f;
                }
                float now = Time.unscaledTime;
                if (now < nextSettingsRead)
                {
                    return settingsVolume;
                }
                // The next read time is set before the read, so a read that throws is also retried
                // only after the interval.
                nextSettingsRead = now + 0.25f;
                try
                {
                    object save = settingsSaveProperty == null ? null : settingsSaveProperty.GetValue(null, null);
                    if (save != null && settingsMusicVolumeField != null)
                    {
                        settingsVolume = Mathf.Clamp01(Convert.ToSingle(settingsMusicVolumeField.GetValue(save)));
                    }
                }
                catch
                {
                    // Keep the last value.
                }
                return settingsVolume;
            }
        }
        /// <summary>
        /// Last saved music volume read by MusicScale; starts at full volume.
        /// </summary>
        private static float settingsVolume = 1f;

        /// <summary>Music sources silenced by MutePlayback, with their former volumes.</summary>
        private static readonly List<KeyValuePair<AudioSource, float>> muted = new List<KeyValuePair<AudioSource, float>>();

        /// <summary>
        /// Calls the manager's own parameterless source picker. Returns null when the manager or
        /// method is absent, when the call throws, or when it returns something that is not an
        /// AudioSource.
        /// </summary>
        internal static AudioSource FreeMusicSource()
        {
            object manager = Manager();
            if (manager == null || freeMusicSourceMethod == null)
            {
                return null;
            }
            try
            {
                return freeMusicSourceMethod.Invoke(manager, null) as AudioSource;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Never returns null. An absent manager or field, a value of the wrong type, or a failed
        /// read all give an empty array, so callers can loop without checks.
        /// </summary>
        internal static AudioSource[] MusicChannels()
        {
            object manager = Manager();
            if (manager == null || channelsField == null)
            {
                return new AudioSource[0];
            }
            try
            {
                return channelsField.GetValue(manager) as AudioSource[] ?? new AudioSource[0];
            }
            catch
            {
                return new AudioSource[0];
            }
        }

        /// <summary>
        /// Stops this mod's player and every music channel source of the game.
        /// </summary>
        internal static void StopAllMusic()
        {
            // Game sources are stopped rather than muted, so they lose their playback position.
            // MutePlayback is the path that keeps it.
            LoopPlayer.Stop();
            foreach (AudioSource source in MusicChannels())
            {
                if (source != null)
                {
                    source.Stop();
                }
            }
        }

        /// <summary>While the mod plays, nothing else may make noise.</summary>
        internal static void MutePlayback()
        {
            // Only the first call of a mute period records anything. A second call before
            // RestorePlayback would otherwise record the zero volumes just set and lose the
            // originals.
            if (muted.Count > 0)
            {
                return;
            }
            LoopPlayer.SetSilenced(true);
            foreach (AudioSource source in MusicChannels())
            {
                // Sources already at zero are skipped, so RestorePlayback never touches them.
                if (source == null || source.volume <= 0f)
                {
                    continue;
                }
                muted.Add(new KeyValuePair<AudioSource, float>(source, source.volume));
                source.volume = 0f;
            }
        }

        /// <summary>
        /// Sources destroyed in the meantime compare equal to null under Unity's equality and are
        /// skipped. Clearing the list re-arms MutePlayback for the next period.
        /// </summary>
        internal static void RestorePlayback()
        {
            for (int i = 0; i < muted.Count; i++)
            {
                AudioSource source = muted[i].Key;
                if (source != null)
                {
                    source.volume = muted[i].Value;
                }
            }
            muted.Clear();
            LoopPlayer.SetSilenced(false);
        }

        /// <summary>
        /// Writes what the game records as its current music and whether that
        /// music was stopped by script, so that the game's and the mod's
        /// playback agree about which slot is playing.
        /// </summary>
        internal static void RememberSlot(int bucketValue, bool silenced)
        {
            // Enum.ToObject turns the integer into the clip-name enum even for a value with no
            // named member, so the write does not fail on unknown values.
            object manager = Manager();
            if (manager == null)
            {
                return;
            }
            try
            {
                if (currentMusicField != null)
                {
                    currentMusicField.SetValue(manager, Enum.ToObject(clipNameType, bucketValue));
                }
                if (stoppedField != null)
                {
                    stoppedField.SetValue(manager, silenced);
                }
            }
            catch
            {
                // Bookkeeping only; playback does not depend on it.
            }
        }

        /// <summary>
        /// Collects whichever of four shapes exist: StopMusic and ForceStopMusic, each with no
        /// arguments or with one clip-name argument. Missing overloads are left out, so the list
        /// may be empty.
        /// </summary>
        private static List<MethodInfo> StopMethods()
        {
            List<MethodInfo> result = new List<MethodInfo>();
            string[] names = new string[] { "StopMusic", "ForceStopMusic" };
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                MethodInfo noArgs = AccessTools.Method(managerType, name, new Type[0]);
                if (noArgs != null)
                {
                    result.Add(noArgs);
                }
                MethodInfo withName = clipNameType == null ? null : AccessTools.Method(managerType, name, new Type[] { clipNameType });
                if (withName != null)
                {
                    result.Add(withName);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the integer of the enum member named exactly DungeonMusic. It returns -1, the
        /// same value Library.BucketValue gives for an unknown slot, when the enum is unbound or
        /// has no such member.
        /// </summary>
        internal static int DungeonMusicValue()
        {
            if (clipNameType == null)
            {
                return -1;
            }
            try
            {
                return Convert.ToInt32(Enum.Parse(clipNameType, "DungeonMusic"));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Stops the level generator's own source so a song in the dungeon slot
        /// really is the only thing audible there.
        /// </summary>
        internal static void SilenceDungeonSource(object level)
        {
            // level is read through the audioSource field bound on the level generator type. Stop
            // is used, so the source keeps its clip.
            if (level == null || levelSourceField == null)
            {
                return;
            }
            try
            {
                AudioSource source = levelSourceField.GetValue(level) as AudioSource;
                if (source != null)
                {
                    source.Stop();
                }
            }
            catch
            {
                // Best effort.
            }
        }

        /// <summary>
        /// Installs the play, stop, dungeon, title screen and update hooks.
        /// </summary>
        internal static bool Patch(Harmony harmony, ManualLogSource log)
        {
            // Each hook is installed on its own, so a missing or failing target is logged and
            // skipped while the others still go in. The result is true if at least one hook was
            // installed, and false when Bind fails.
            if (!Bind(log))
            {
                return false;
            }

            bool any = false;

            string[] playNames = new string[] { "PlayMusic", "ForcePlayMusic" };
            foreach (string name in playNames)
            {
                // Only the overload taking a clip name and a bool is hooked; other overloads with
                // these names are left alone.
                MethodInfo method = AccessTools.Method(managerType, name, new Type[] { clipNameType, typeof(bool) });
                if (method == null)
                {
                    if (log != null)
                    {
                        log.LogWarning("AudioManager." + name + " was not found; that slot keeps playing vanilla music.");
                    }
                    continue;
                }
                try
                {
                    // Both play methods share one prefix, as do all the stop overloads below.
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(MusicEngine), "BeforePlayMusic"));
                    any = true;
                }
                catch (Exception e)
                {
                    if (log != null)
                    {
                        log.LogError("Could not patch AudioManager." + name + ": " + e.Message);
                    }
                }
            }

            // A failing stop hook is logged as a warning, unlike the play hooks above, which log
            // as errors.
            foreach (MethodInfo method in StopMethods())
            {
                try
                {
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(MusicEngine), "BeforeGameStopsMusic"));
                    any = true;
                }
                catch (Exception e)
                {
                    if (log != null)
                    {
                        log.LogWarning("Could not patch AudioManager." + method.Name + ": " + e.Message);
                    }
                }
            }

            // levelType can be null, in which case the dungeon hook is skipped with a warning.
            MethodInfo dungeon = levelType == null ? null : AccessTools.Method(levelType, "PlayDungeonMusic", new Type[0]);
            if (dungeon == null)
            {
                if (log != null)
                {
                    log.LogWarning("LevelGenerator.PlayDungeonMusic was not found; songs in the dungeon slot cannot play.");
                }
            }
            else
            {
                try
                {
                    harmony.Patch(dungeon, postfix: new HarmonyMethod(typeof(MusicEngine), "AfterDungeonMusic"));
                    any = true;
                }
                catch (Exception e)
                {
                    if (log != null)
                    {
                        log.LogWarning("Could not patch LevelGenerator.PlayDungeonMusic: " + e.Message);
                    }
                }
            }

            // The title screen starts its music in MainMenuUI.Start; a postfix
            // there lets the mod replace it.
            MethodInfo menuStart = menuType == null ? null : AccessTools.Method(menuType, "Start", new Type[0]);
            if (menuStart == null)
            {
                if (log != null)
                {
                    log.LogWarning("MainMenuUI.Start was not found; the title screen keeps its own music.");
                }
            }
            else
            {
                try
                {
                    harmony.Patch(menuStart, postfix: new HarmonyMethod(typeof(MusicEngine), "AfterMainMenuMusic"));
                    any = true;
                }
                catch (Exception e)
                {
                    if (log != null)
                    {
                        log.LogWarning("Could not patch MainMenuUI.Start: " + e.Message);
                    }
                }
            }

            // A postfix on AudioManager.Update drives the player once per frame;
            // without it the mod's own ticker object does.
            MethodInfo update = AccessTools.Method(managerType, "Update", new Type[0]);
            if (update == null)
            {
                if (log != null)
                {
                    log.LogWarning("AudioManager.Update was not found; the mod's own ticker object drives the player instead.");
                }
            }
            else
            {
                try
                {
                    harmony.Patch(update, postfix: new HarmonyMethod(typeof(MusicRuntime), "AfterAudioManagerUpdate"));
                    any = true;
                }
                catch (Exception e)
                {
                    if (log != null)
                    {
                        log.LogWarning("Could not hook AudioManager.Update: " + e.Message);
                    }
                }
            }

            return any;
        }
    }
}
