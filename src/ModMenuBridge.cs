/*
 * Connects the player's song library to an optional in-game mod menu that is found at runtime
 * through reflection, so nothing here is linked against it at build time. Tick retries
 * registration every 2 seconds until RegisterModule returns a module, then Register builds either
 * one track row per song or, for an older API, three compact rows per song, followed by pack rows.
 * The module handle and the cached row-registration methods are static state shared by that full
 * build and by later in-place edits. AddSong and RemoveSong try to add or drop rows in the
 * module's live Settings list, and fall back to RebuildSoon, which makes Tick register the whole
 * module again a quarter second later. Init supplies the logger; until it is called, every log
 * line is skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FateMusicPlayer
{
    /// <summary>
    /// Optional bridge to FATE_ModMenu.  Everything goes through reflection so the
    /// mod builds and runs without it — install the menu and the player's controls
    /// show up there, with no menu of their own to build.
    /// </summary>
    internal static class ModMenuBridge
    {
        private static ManualLogSource log;
        /// <summary>
        /// Handle returned by RegisterModule. Null means unregistered, which is what Tick checks to
        /// decide between retrying and watching for a pending rebuild.
        /// </summary>
        private static object module;
        private static float nextAttempt;
        /// <summary>
        /// Unscaled time at which a full rebuild is due; -1 means no rebuild is pending.
        /// </summary>
        private static float rebuildAt = -1f;
        /// <summary>
        /// Each warned flag makes its warning appear once per session, however often Register runs.
        /// </summary>
        private static bool warnedMissing;
        private static bool warnedLegacy;
        private static bool warnedNoRows;
        /// <summary>
        /// Unscaled time of the first failed API lookup in the current run of failures, or -1 after
        /// a success.
        /// </summary>
        private static float missingSince = -1f;
        /// <summary>
        /// Row methods cached by the last registration so AppendSongRow can add rows later. After a
        /// successful build, only the track pair or the simple trio is set.
        /// </summary>
        private static MethodInfo trackRow;
        private static MethodInfo removeRow;
        private static MethodInfo simpleToggle;
        private static MethodInfo simpleAction;
        private static MethodInfo simpleSlider;
        private const int MenuCap = 256;
        /// <summary>
        /// Rows reserved for the pack section: export, rescan, the pack note and the limit note.
        /// </summary>
        private const int PacksRows = 4;

        internal static void Init(ManualLogSource logger) { log = logger; }

        /// <summary>
        /// Before registration, a Register call happens at most once per 2 seconds of unscaled
        /// time. After registration, only a due rebuild calls Register again.
        /// </summary>
        internal static void Tick()
        {
            if (module == null)
            {
                if (Time.unscaledTime < nextAttempt) return;
                nextAttempt = Time.unscaledTime + 2f;
                Register();
                return;
            }
            if (rebuildAt > 0f && Time.unscaledTime >= rebuildAt)
            {
                rebuildAt = -1f;
                Register();
            }
        }

        /// <summary>Add or remove a song (e.g. after extracting or removing a package) and redraw the list once.</summary>
        internal static void RebuildSoon()
        {
            // Each call pushes the deadline to now plus 0.25 s, so several adds or removals in
            // quick succession collapse into a single rebuild.
            rebuildAt = Time.unscaledTime + 0.25f;
        }

        private static void Register()
        {
            try
            {
                // AccessTools.TypeByName searches the loaded assemblies by full name, so this
                // resolves only once the menu's assembly is loaded.
                Type api = AccessTools.TypeByName("PrisaDex.ModMenu.ModMenuApi");
                MethodInfo register = api == null ? null : api.GetMethod("RegisterModule",
                    new[] { typeof(string), typeof(string) });
                if (api == null || register == null)
                {
                    // The first miss starts a timer, and the warning is logged once after more
                    // than 10 seconds of misses. With attempts every 2 s starting at 0 s, it
                    // appears at the 12 s attempt, so a menu that loads a few seconds late causes
                    // no warning.
                    if (missingSince < 0f) missingSince = Time.unscaledTime;
                    else if (!warnedMissing && Time.unscaledTime - missingSince > 10f)
                    {
                        warnedMissing = true;
                        if (log != null) log.LogWarning("FATE Mod Menu API was not found (" + (api == null ? "PrisaDex.ModMenu.ModMenuApi type" : "RegisterModule method") + "); the player has no settings screen. Install FATE_ModMenu to configure it.");
                    }
                    return;
                }
                // Any previous handle is disposed before a new module is requested under the same
                // id, so a rebuild starts from a fresh module.
                Dispose();
                module = register.Invoke(null, new object[] { FateMusicPlayerPlugin.Guid, "FATE Music Player" });
                // A null result leaves module null, so Tick tries again after 2 seconds.
                if (module == null) return;
                // Clear every cached row method so nothing later registers against a stale module.
                simpleSlider = null;
                simpleAction = null;
                simpleToggle = null;
                removeRow = null;
                trackRow = null;

                Type type = module.GetType();
                MethodInfo note = type.GetMethod("RegisterNote");
                MethodInfo track = type.GetMethod("RegisterTrack");
                MethodInfo wide = type.GetMethod("RegisterWideAction");
                // RegisterTrack and RegisterWideAction together select the one-row-per-song
                // layout; otherwise the compact layout is tried.
                if (track != null && wide != null) RegisterTrackRows(type, track, wide, note, api);
                else RegisterSimpleRows(type, note, api);
                // Clearing these means that if the API later disappears, a new 10-second timer
                // starts.
                missingSince = -1f;
                warnedMissing = false;
            }
            catch (Exception e)
            {
                // This catch also receives exceptions from every reflective Invoke made while
                // building rows, such as an argument list that does not match a method's
                // parameters.
                if (log != null) log.LogWarning("Could not register with FATE Mod Menu: " + e.Message);
                // After a failure the half-registered module is disposed and null again, so Tick
                // goes back to retrying every 2 seconds.
                Dispose();
            }
        }

        // The full menu: one row per song (enabled, preview, loop seconds, remove),
        // an ADD SONG row per category, then the pack rows.
        private static void RegisterTrackRows(Type type, MethodInfo track, MethodInfo wide, MethodInfo note, Type api)
        {
            // These three are optional. Each may be null, in which case its callback or button is
            // simply not offered.
            MethodInfo categoryReset = type.GetMethod("SetCategoryResetCallback");
            MethodInfo moduleReset = type.GetMethod("SetResetCallback");
            MethodInfo removeAction = type.GetMethod("RegisterTrackRemoveAction");
            trackRow = track;
            removeRow = removeAction;
            simpleSlider = null;
            simpleAction = null;
            simpleToggle = null;

            if (categoryReset != null) categoryReset.Invoke(module, new object[] { (Action<string>)Library.ResetCategory });
            if (moduleReset != null) moduleReset.Invoke(module, new object[] { (Action)Library.ResetAll });

            List<Song> songs = Library.Songs;
            // Categories appear in the order they are first seen in Library.Songs, and songs
            // within each category keep library order.
            List<string> categories = songs.Select(song => song.Category).Distinct().ToList();
            // Example: with 4 categories the budget is 256 - 4 - 4 = 248 song rows. The count is
            // shared across categories, so later categories can be cut short.
            int budget = MenuCap - PacksRows - categories.Count; // room left after the pack rows and one add row per category

            // The shown count spans all categories. Once it reaches the budget, every later
            // category gets no song rows but still gets its ADD SONG row.
            int shown = 0;
            foreach (string label in categories)
            {
                foreach (Song song in songs.Where(s => s.Category == label))
                {
                    if (shown >= budget) break;
                    shown++;
                    RegisterSongRow(track, removeAction, song);
                }
                // The id Id(label, "add") is also what MoveBeforeAddRow uses to find this row when
                // a song is added to the open menu.
                wide.Invoke(module, new object[] { Id(label, "add"), "ADD SONG", (Action)(() => AddSong(label)), label });
            }
            RegisterPackRows(wide, note, shown, budget, songs.Count);
            if (log != null) log.LogInfo("Registered with FATE Mod Menu: " + shown + " song row(s) in " + categories.Count + " category(ies).");
        }

        // Fallback for an API too old for RegisterTrack: compact triple rows, capped
        // at a third of the rows left after the pack and ADD SONG rows, plus one note when the
        // library holds more.
        private static void RegisterSimpleRows(Type type, MethodInfo note, Type api)
        {
            MethodInfo toggle = type.GetMethod("RegisterToggle");
            MethodInfo action = type.GetMethod("RegisterAction");
            MethodInfo slider = type.GetMethod("RegisterSlider");
            // Without both toggle and action, no song can be shown. The module is disposed, which
            // leaves module null, so Tick keeps retrying every 2 seconds.
            if (toggle == null || action == null)
            {
                if (!warnedNoRows)
                {
                    warnedNoRows = true;
                    if (log != null) log.LogWarning("FATE Mod Menu has no RegisterToggle/RegisterAction; the player has no settings screen.");
                }
                Dispose();
                return;
            }
            simpleToggle = toggle;
            simpleAction = action;
            simpleSlider = slider;
            removeRow = null;
            trackRow = null;

            if (!warnedLegacy)
            {
                warnedLegacy = true;
                if (log != null) log.LogWarning("FATE Mod Menu API " + ApiVersion(api) + " is older than the player: showing the compact song list (three rows per song). Install FATE_ModMenu 0.4.0 for one row per song.");
            }

            List<Song> songs = Library.Songs;
            List<string> categories = songs.Select(song => song.Category).Distinct().ToList();
            // Three rows per song keep the songs under the cap.
            int budget = (MenuCap - PacksRows - categories.Count) / 3;
            int shown = 0;
            foreach (string label in categories)
            {
                foreach (Song song in songs.Where(s => s.Category == label))
                {
                    if (shown >= budget) break;
                    shown++;
                    RegisterSimpleSong(toggle, action, slider, song);
                }
                action.Invoke(module, new object[] { Id(label, "add"), "ADD SONG", (Action)(() => AddSong(label)), label });
            }
            RegisterPackRows(action, note, shown, budget, songs.Count);
            if (log != null) log.LogInfo("Registered with FATE Mod Menu (compact): " + shown + " song row(s) in " + categories.Count + " category(ies).");
        }

        private static void RegisterSimpleSong(MethodInfo toggle, MethodInfo action, MethodInfo slider, Song song)
        {
            Song target = song;
            // The three ids "on.", "preview." and "loop." plus the song id must match those used
            // by AppendSongRow and by AddSong's DropRow calls.
            toggle.Invoke(module, new object[] { Id("on", target.Id), target.Title,
                (Func<bool>)(() => target.Enabled), (Action<bool>)(value => Library.SetEnabled(target, value)), target.Category });
            action.Invoke(module, new object[] { Id("preview", target.Id), "   → Play first 5 seconds",
                (Action)(() => Preview(target)), target.Category });
            // The arguments are positional and must match RegisterSlider's parameter list. A
            // mismatch throws from Invoke and ends in Register's catch.
            if (slider != null) slider.Invoke(module, new object[] { Id("loop", target.Id), "   → Loop timer (seconds)",
                (Func<float>)(() => target.LoopSeconds), (Action<float>)(value => Library.SetLoopSeconds(target, value)),
                0f, Library.MaxLoopSeconds, Library.StepTenth, target.Category, null, 1600f });
        }

        private static void RegisterSongRow(MethodInfo registerTrack, MethodInfo removeAction, Song song)
        {
            Song target = song;
            string rowId = Id("song", target.Id);
            // This positional array must line up exactly with RegisterTrack's parameters. The
            // preview, stop and is-playing callbacks let the row start a preview, stop it and
            // report whether this song's preview is playing.
            registerTrack.Invoke(module, new object[] {
                rowId,
                target.Title,
                (Func<bool>)(() => target.Enabled),
                (Action<bool>)(value => Library.SetEnabled(target, value)),
                (Action)(() => Preview(target)),
                (Action)(() => AudioLoader.StopPreview()),
                (Func<bool>)(() => AudioLoader.IsPlaying(target.Id)),
                null,
                null,
                (Func<float>)(() => target.LoopSeconds),
                (Action<float>)(value => Library.SetLoopSeconds(target, value)),
                0f,
                Library.MaxLoopSeconds,
                Library.StepTenth,
                target.Category });
            // The remove button is given only to songs the user added by hand. Songs that came
            // from a pack have no PackId check passed, so they get no button and leave only when
            // their package is removed.
            if (removeAction != null && target.IsCustom && string.IsNullOrEmpty(target.PackId))
                removeAction.Invoke(module, new object[] { rowId, (Action)(() => RemoveSong(target)) });
        }

        private static void RegisterPackRows(MethodInfo action, MethodInfo note, int shown, int budget, int total)
        {
            action.Invoke(module, new object[] { "packs.export", "EXPORT SONG PACK", (Action)(() => PackExporter.Export()), "Song packs" });
            // Rescan reloads the library and schedules one rebuild, so rows for songs found or
            // lost in the rescan appear after the quarter-second delay.
            action.Invoke(module, new object[] { "packs.rescan", "RESCAN SONG PACKS", (Action)(() => { Library.Scan(); RebuildSoon(); Toast("Song packs rescanned."); }), "Song packs" });
            if (note == null) return;
            note.Invoke(module, new object[] { "packs.note", "A pack installs into BepInEx/plugins/FateMusicPlayer/packs and adds its songs without touching yours. Removing the package removes its songs again.", "Song packs" });
            // The note appears only when the budget was hit and the library holds more songs. For
            // example, with a budget of 248 and 300 songs, 248 are shown and the note names 248.
            if (shown >= budget && total > shown)
                note.Invoke(module, new object[] { "limit.note", "This list is capped at " + shown + " songs by the menu's " + MenuCap + "-setting limit; the rest stay in the pack or library but are not shown.", "Song packs" });
        }

        /// <summary>
        /// Reads the API type's static ApiVersion property for the log message. A missing property
        /// or any reflection exception yields "?".
        /// </summary>
        private static object ApiVersion(Type api)
        {
            try
            {
                PropertyInfo property = api == null ? null : api.GetProperty("ApiVersion");
                return property == null ? "?" : property.GetValue(null, null);
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Custom songs are loaded from their file, while game songs use the clip already in
        /// memory. Either way, only the first 5 seconds are played.
        /// </summary>
        private static void Preview(Song song)
        {
            if (song == null) return;
            if (song.IsCustom)
            {
                if (log != null) log.LogInfo("Preview asked for " + song.Title + " (file: " + song.FilePath + ")");
                AudioLoader.Preview(song.Id, song.FilePath, 5f);
            }
            else if (song.GameClip == null)
            {
                if (log != null) log.LogWarning("Preview asked for " + song.Title + " but it has no game clip.");
                Toast("That song has nothing to preview.");
            }
            else
            {
                if (log != null) log.LogInfo("Preview asked for " + song.Title + " (game clip)");
                AudioLoader.PreviewClip(song.Id, song.GameClip, 5f);
            }
        }

        private static void RemoveSong(Song song)
        {
            // Only the "song." form of the id is needed, because remove buttons exist only in the
            // track layout.
            string rowId = song == null ? null : Id("song", song.Id);
            if (!Library.RemoveUserSong(song)) { Toast("That song could not be removed."); return; }
            AudioLoader.StopPreview();
            // Removing the row in place keeps the menu open and current. If that fails, a full
            // rebuild shows the change instead.
            if (!DropRow(rowId)) RebuildSoon();
            Toast("Removed " + song.Title + ".");
        }

        // Pulls a removed row out of the module's live settings list and flags it, so the
        // removal takes effect without closing the menu.
        private static bool DropRow(string rowId)
        {
            if (module == null || string.IsNullOrEmpty(rowId)) return false;
            try
            {
                System.Collections.IList settings = Settings();
                if (settings == null) return false;
                object row = FindRow(settings, rowId);
                if (row == null) return false;

                // The Removed flag is set before the row leaves the list. The flag may be declared
                // on a base type, which is why FindField walks the hierarchy.
                FieldInfo removed = FindField(row.GetType(), "Removed");
                if (removed != null) removed.SetValue(row, true);
                settings.Remove(row);

                RequestRefresh();
                return true;
            }
            catch (Exception e)
            {
                if (log != null) log.LogWarning("Could not take the row out in place, rebuilding the list instead: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the module's instance field "Settings", public or private. It returns null if the
        /// field is absent or its value is not an IList.
        /// </summary>
        private static System.Collections.IList Settings()
        {
            if (module == null) return null;
            FieldInfo settings = module.GetType().GetField("Settings", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return settings == null ? null : settings.GetValue(module) as System.Collections.IList;
        }

        /// <summary>
        /// A linear scan that returns the first row whose string Id property matches exactly in an
        /// ordinal comparison. Null rows and rows without an Id property are skipped.
        /// </summary>
        private static object FindRow(System.Collections.IList settings, string rowId)
        {
            if (settings == null || string.IsNullOrEmpty(rowId)) return null;
            foreach (object row in settings)
            {
                if (row == null) continue;
                PropertyInfo id = row.GetType().GetProperty("Id");
                if (id == null) continue;
                if (string.Equals(id.GetValue(row, null) as string, rowId, StringComparison.Ordinal)) return row;
            }
            return null;
        }

        // Adds one song's rows to the open menu, then asks the menu to redraw them.
        private static bool AppendSongRow(Song song)
        {
            if (module == null || song == null) return false;
            try
            {
                // Only the method set cached by the last registration is non-null, so the new row
                // matches the layout already on screen.
                if (trackRow != null)
                {
                    RegisterSongRow(trackRow, removeRow, song);
                    // Newly registered rows land at the end of the list. Because list order is
                    // draw order, the row is moved in front of its category's ADD SONG row.
                    MoveBeforeAddRow(Id("song", song.Id), Id(song.Category, "add"));
                }
                else if (simpleToggle != null && simpleAction != null)
                {
                    RegisterSimpleSong(simpleToggle, simpleAction, simpleSlider, song);
                    MoveBeforeAddRow(Id("on", song.Id), Id(song.Category, "add"));
                    // Each move inserts just before the add row, so the three rows keep the order
                    // on, preview, loop.
                    MoveBeforeAddRow(Id("preview", song.Id), Id(song.Category, "add"));
                    MoveBeforeAddRow(Id("loop", song.Id), Id(song.Category, "add"));
                }
                else return false;

                RequestRefresh();
                return true;
            }
            catch (Exception e)
            {
                if (log != null) log.LogWarning("Could not add the row in place, rebuilding the list instead: " + e.Message);
                return false;
            }
        }

        // Moves a newly registered row in front of its category's ADD SONG row.
        // The order of the settings list is the order they draw.
        private static void MoveBeforeAddRow(string rowId, string addRowId)
        {
            System.Collections.IList settings = Settings();
            if (settings == null) return;
            object row = FindRow(settings, rowId);
            object add = FindRow(settings, addRowId);
            if (row == null || add == null) return;
            // The index is taken before the row is removed. For a row appended after the add row,
            // removing it does not shift that index. For example, [a, add, x, row] gives at = 1,
            // and the result is [a, row, add, x].
            int at = settings.IndexOf(add);
            settings.Remove(row);
            settings.Insert(at, row);
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // GetField with Instance does not return private fields declared on base classes, so
            // each base type is checked in turn.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return field;
            }
            return null;
        }

        private static void RequestRefresh()
        {
            // Looks up the menu's static, parameterless RequestRefresh. If it is absent or throws,
            // nothing happens, and the list change made before the call stays in place.
            Type plugin = AccessTools.TypeByName("PrisaDex.ModMenu.ModMenuPlugin");
            MethodInfo refresh = plugin == null ? null : AccessTools.Method(plugin, "RequestRefresh", Type.EmptyTypes);
            if (refresh == null) return;
            try { refresh.Invoke(null, null); }
            catch { }
        }

        // Lets the player pick an audio file and adds it to the category's game music slot.
        private static void AddSong(string category)
        {
            // A category with no bucket has nowhere to play a song, so the file dialog is not even
            // opened.
            string bucket = Library.BucketForCategory(category);
            if (string.IsNullOrEmpty(bucket)) { Toast("This category has no game music slot to play in."); return; }

            string path = Dialogs.PickAudioFile();
            if (string.IsNullOrEmpty(path)) return;                     // cancelled
            if (AudioLoader.AudioTypeFor(path) == AudioType.UNKNOWN)
            {
                Toast("Use an .ogg, .wav or .mp3 file.");
                return;
            }

            // The replaced list holds the ids of songs displaced by the new one. All four row-id
            // forms are dropped because either layout may be live, and DropRow returns false
            // quietly for ids it cannot find.
            List<string> replaced;
            Song added = Library.AddUserSong(path, category, bucket, out replaced);
            foreach (string song in replaced)
            {
                DropRow(Id("song", song));
                DropRow(Id("on", song));
                DropRow(Id("preview", song));
                DropRow(Id("loop", song));
            }
            // Put the new song's rows into the menu that is already open; rebuild if that fails.
            if (added == null || !AppendSongRow(added)) RebuildSoon();
            Toast("Added " + Path.GetFileName(path) + ".");
        }

        // Row ids: '|' replaced and capped at 96 characters.
        private static string Id(string prefix, string value)
        {
            // For example, Id("song", "a|b") gives "song.a_b". Ids longer than 96 characters keep
            // only their first 96.
            string id = (prefix + "." + value).Replace('|', '_');
            return id.Length > 96 ? id.Substring(0, 96) : id;
        }

        private static void Toast(string message) { FateMusicPlayerPlugin.Toast(message); }

        private static void Dispose()
        {
            if (module == null) return;
            // Any exception from the menu's Dispose is swallowed, so module is null afterwards in
            // every case.
            try { ((IDisposable)module).Dispose(); } catch { }
            module = null;
        }
    }
}
