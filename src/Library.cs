using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace FateMusicPlayer
{
    /// <summary>
    /// The registry of songs and the place where the player's choices live.
    ///
    /// There are three things it has to keep straight:
    ///   - the songs the game itself ships, found at startup and never copied,
    ///   - the audio files the player has imported, and
    ///   - song packs, which bring audio of their own AND their own list of where each one plays.
    ///
    /// A pack knows what it contains, so its songs can be listed under named categories with
    /// nothing to pick.
    ///
    /// Its settings live in one file the player can edit, read once at startup, and written
    /// back whenever something changes. All of that is here so the controller, the screen, and the
    /// loader all agree on the same list.
    /// </summary>
    internal static class Library
    {
        // Loop-point steps.
        internal const float StepTenth = 0.1f;
        private const float StepOne = 1f;
        internal const float MaxLoopSeconds = 10f;

        internal static string PacksPath => packsPath;
        internal static string ConfigPath => configPath;
        internal static List<Song> Songs => songs;
        internal static bool HasGameSongs => songs.Any(song => song.GameClip != null);
        internal static List<string> Categories => categories;
        internal static LibraryFile Data => data;

        private static string configPath;
        private static string packsPath;
        private static string pluginPath;
        private static ManualLogSource log;
        private static readonly List<Song> songs = new List<Song>();
        private static readonly List<string> categories = new List<string>();
        private static LibraryFile data = new LibraryFile();

        private static bool savePending;
        private static float saveAt;

        internal static void Init(string configDirectory, string pluginDirectory, ManualLogSource logger)
        {
            // Init must run before anything else here. Every path and the logger are set only by
            // it, and Load and Scan rely on both.
            log = logger;
            configPath = Path.Combine(configDirectory, "library.json");
            pluginPath = pluginDirectory;
            packsPath = Path.Combine(pluginDirectory, "packs");

            try
            {
                // The packs folder is made ahead of time so there is somewhere to drop a pack. A
                // failure is only logged, because PackRoots still lists the path and ScanPacks
                // logs and skips a root it cannot read.
                Directory.CreateDirectory(packsPath);
            }
            catch (Exception error)
            {
                log.LogWarning("Could not create " + packsPath + ": " + error.Message);
            }

            // Say where everything will be looked for, so a mis-installed pack is findable from the log.
            foreach (string place in PackRoots())
                log.LogInfo("Looking for song packs in " + place);

            // Load must come before Scan, because Scan reads data.Songs and data.Settings and
            // expects neither to be null.
            Load();
            Scan();
        }

        internal static List<Song> SongsForBucket(int bucketValue)
        {
            // This is an exact match on the slot number. Unresolved user or pack songs carry -1,
            // so asking for -1 returns all of them.
            return songs.Where(song => song.BucketValue == bucketValue).ToList();
        }

        internal static List<int> CategorySlots(string category)
        {
            List<int> slots = new List<int>();
            foreach (Song song in songs)
            {
                // Unlike the per-category log in Scan, this match ignores case. Null rows are
                // skipped.
                if (song == null || !string.Equals(song.Category, category, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!slots.Contains(song.BucketValue)) slots.Add(song.BucketValue);
            }
            slots.Sort();
            return slots;
        }

        // ---------------------------------------------------------------- settings file

        private static void Load()
        {
            data = new LibraryFile();
            if (!File.Exists(configPath)) return;
            try
            {
                using (FileStream stream = File.OpenRead(configPath))
                {
                    DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(LibraryFile));
                    // ReadObject can yield null, for example when the file holds the JSON literal
                    // null. This falls back to an empty file so the null checks below still hold.
                    data = (LibraryFile)json.ReadObject(stream) ?? new LibraryFile();
                }
            }
            catch (Exception error)
            {
                log.LogWarning("Could not read " + configPath + ": " + error.Message + ". Starting with defaults.");
                data = new LibraryFile();
            }

            // A file written by hand may leave out either list. Everything else assumes both
            // exist.
            if (data.Settings == null) data.Settings = new List<SongSetting>();
            if (data.Songs == null) data.Songs = new List<UserSong>();
        }

        // Saving on every screen refresh would hit the disk constantly while the game is paused.
        // Instead, remember that something changed and write at most twice a second.
        internal static void SaveLater()
        {
            savePending = true;
            // Each call pushes the deadline back. If calls keep arriving every 0.3 s, nothing is
            // written until they stop for half a second. For example, a last call at 12.0 s saves
            // on the first FlushSaves at or after 12.5 s.
            saveAt = Time.unscaledTime + 0.5f;
        }

        internal static void FlushSaves()
        {
            // This must be called regularly, for example once a frame, or a pending save never
            // happens. It uses unscaled time, so it still runs while the game's time scale is
            // zero.
            if (!savePending || Time.unscaledTime < saveAt) return;
            savePending = false;
            Save();
        }

        internal static void Save()
        {
            try
            {
                // The config folder may not exist on first run.
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                // File.Create truncates an existing file. If WriteObject throws partway, the file
                // can be left shorter than before.
                using (FileStream stream = File.Create(configPath))
                {
                    DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(LibraryFile));
                    json.WriteObject(stream, data);
                }
            }
            catch (Exception error)
            {
                log.LogWarning("Could not save " + configPath + ": " + error.Message);
            }
        }

        // ---------------------------------------------------------------- the library itself

        internal static void Scan()
        {
            // Duplicates are dropped before the rows are rebuilt, so a removed import never gets a
            // row in this pass.
            DropDuplicateImports();

            songs.Clear();
            categories.Clear();

            // Later settings with the same id overwrite earlier ones, so the last entry in the
            // file wins. Settings with no id are ignored.
            Dictionary<string, SongSetting> settings = new Dictionary<string, SongSetting>(StringComparer.OrdinalIgnoreCase);
            foreach (SongSetting setting in data.Settings)
                if (setting != null && !string.IsNullOrEmpty(setting.Id)) settings[setting.Id] = setting;

            // Game songs come first so the list reads in the same order the game uses for them.
            // A bucket can name more than one clip, and either of them is a place to put one.
            foreach (BucketInfo bucket in MusicBuckets())
            {
                string category = CategoryForBucket(bucket);
                for (int index = 0; index < bucket.Clips.Length; index++)
                {
                    AudioClip clip = bucket.Clips[index];
                    if (clip == null) continue;
                    Song song = new Song
                    {
                        Id = "game:" + bucket.Value + ":" + index + ":" + Sanitize(clip.name),
                        Title = FriendlyTitle(clip.name),
                        Category = category,
                        BucketName = bucket.Name,
                        BucketValue = bucket.Value,
                        GameClip = clip,
                        Loop = bucket.Loop,
                        Volume = bucket.Volume,
                        // Always zero for the game's songs - only files the plugin plays get a loop
                        // trimmed.
                        LoopSeconds = 0f
                    };
                    Add(song, settings);
                }

                // A slot the game has emptied, offered anyway so a song could be put back.
                if (bucket.Clips.Length == 0 && !string.IsNullOrEmpty(bucket.EditorName))
                {
                    // Empty slots start disabled. A stored setting for "slot:<value>" still
                    // overrides that in Add.
                    Add(new Song
                    {
                        Id = "slot:" + bucket.Value,
                        Title = FriendlyTitle(bucket.EditorName),
                        Category = category,
                        BucketName = bucket.Name,
                        BucketValue = bucket.Value,
                        Loop = bucket.Loop,
                        Volume = bucket.Volume,
                        LoopSeconds = 0f,
                        Enabled = false
                    }, settings);
                }
            }

            // User imports are added after the game's songs and before packs. In Add, the first
            // song with a given id wins, so an id clash keeps the earlier source.
            foreach (UserSong user in data.Songs)
            {
                if (user == null || string.IsNullOrEmpty(user.File)) continue;
                Add(UserSongRow(user), settings);
            }

            // Resolve packs after the built-in songs, so a pack that names a game category lands in
            // the section its fellow songs are already in, and a new entry keeps the game's order.
            foreach (KeyValuePair<string, List<Song>> group in ScanPacks())
            {
                foreach (Song song in group.Value)
                    Add(song, settings);
            }

            // Settings of pack songs that are no longer installed are dropped.
            HashSet<string> live = new HashSet<string>(songs.Select(song => song.Id), StringComparer.OrdinalIgnoreCase);
            // Only settings starting with "pack:" are pruned here. Game, slot and user settings
            // stay even when no row matches them now, so they apply again if that song returns.
            int dropped = data.Settings.RemoveAll(setting =>
                setting != null && !string.IsNullOrEmpty(setting.Id)
                    && setting.Id.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)
                    && !live.Contains(setting.Id));
            if (dropped > 0)
            {
                log.LogInfo("Removed " + dropped + " setting(s) belonging to uninstalled packs.");
                // The save happens only when something was actually removed, so a plain rescan
                // does not rewrite the file.
                Save();
            }

            foreach (string category in categories)
            {
                // This compares case-sensitively, unlike CategorySlots.
                List<Song> rows = songs.FindAll(row => row != null && row.Category == category);
                List<int> slots = new List<int>();
                foreach (Song row in rows) if (!slots.Contains(row.BucketValue)) slots.Add(row.BucketValue);
                slots.Sort();
                string line = category + ": " + rows.Count + " song(s)";
                if (slots.Count > 0)
                    line = line + " in slot(s) " + string.Join(", ", slots.ConvertAll(value => value.ToString()).ToArray());
                log.LogInfo(line);
            }
            log.LogInfo("Music library: " + songs.Count + " song(s) in " + categories.Count + " category(ies).");
        }

        // ---------------------------------------------------------------- user songs

        private static Song UserSongRow(UserSong user)
        {
            Song song = new Song { Id = user.Id };
            // The title falls back to the file name without its extension, for example
            // "C:\Music\Theme.ogg" becomes "Theme".
            song.Title = string.IsNullOrEmpty(user.Title) ? Path.GetFileNameWithoutExtension(user.File) : user.Title;
            song.FilePath = user.File;

            // A song stored as a bucket name still finds its home if the game's numbering is in a
            // different order on this machine.
            BucketInfo bucket = ResolveBucket(user.Bucket);
            song.BucketName = bucket != null ? bucket.Name : user.Bucket;
            // When the bucket resolves, its real value is used. Otherwise BucketValue tries a
            // number or a name from the full game list, and gives -1 if neither works.
            song.BucketValue = bucket != null ? bucket.Value : BucketValue(user.Bucket);
            // Unresolved names get the shorter labels from CategoryForBucketName ("Dungeons",
            // "Town"), not the "... Music" labels used for resolved buckets.
            song.Category = bucket != null ? CategoryForBucket(bucket) : CategoryForBucketName(user.Bucket);
            // A missing Loop means true. A missing Volume means 1, and a given one is clamped to
            // 0..1. The loop trim is clamped to 0..MaxLoopSeconds, so 25 becomes 10.
            song.Loop = !user.Loop.HasValue || user.Loop.Value;
            song.Volume = user.Volume.HasValue ? Mathf.Clamp01(user.Volume.Value) : 1f;
            song.LoopSeconds = user.LoopSeconds.HasValue ? Mathf.Clamp(user.LoopSeconds.Value, 0f, MaxLoopSeconds) : 0f;
            return song;
        }

        // A song is one thing: file plus place. Importing the same file into the same place twice
        // made two rows pointing at the same file in the same slot, which looks like one song that
        // plays twice. The first one stays and its settings are the ones that count.
        private static void DropDuplicateImports()
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int removed = 0;
            // The walk runs from the end, so the first entry seen for a key is the one latest in
            // the list. That entry is kept, and earlier entries with the same key are removed
            // along with their settings.
            for (int index = data.Songs.Count - 1; index >= 0; index--)
            {
                UserSong song = data.Songs[index];
                // Entries with no file never count toward a key and are never removed here.
                if (song == null || string.IsNullOrEmpty(song.File)) continue;
                if (seen.Add(ImportKey(song))) continue;

                data.Songs.RemoveAt(index);
                data.Settings.RemoveAll(setting => setting != null && string.Equals(setting.Id, song.Id, StringComparison.OrdinalIgnoreCase));
                removed++;
            }
            if (removed == 0) return;
            log.LogInfo("Removed " + removed + " duplicate song import(s).");
            Save();
        }

        private static string ImportKey(UserSong song)
        {
            // An example key is "C:\music\a.ogg|slot:9". Callers compare keys case-insensitively.
            return FileKey(song.File) + "|" + PlaceKey(song.Bucket);
        }

        private static string FileKey(string path)
        {
            // Relative paths resolve against the current directory, and a trailing slash is
            // dropped. A path that GetFullPath rejects is compared as written.
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch { return path; }
        }

        private static string PlaceKey(string bucket)
        {
            int value = BucketValue(bucket);
            // A number, or a name found in the game's full bucket list, both become
            // "slot:<value>". So "9" and a name whose value is 9 count as the same place. An
            // unknown name compares by its text.
            return value >= 0 ? "slot:" + value : "name:" + (bucket ?? string.Empty);
        }

        private static void Add(Song song, Dictionary<string, SongSetting> settings)
        {
            SongSetting setting;
            // Stored choices overwrite the defaults the caller set, including Enabled = false on
            // empty slots. A stored trim is clamped again in case the file was edited by hand.
            if (settings.TryGetValue(song.Id, out setting))
            {
                song.Enabled = setting.Enabled;
                song.Selected = setting.Selected;
                if (setting.LoopSeconds.HasValue) song.LoopSeconds = Mathf.Clamp(setting.LoopSeconds.Value, 0f, MaxLoopSeconds);
            }

            // A song whose id already exists is dropped, but its category is still registered on
            // the next line. That can list a category with no songs under it.
            if (!songs.Any(existing => existing.Id == song.Id)) songs.Add(song);
            if (!categories.Contains(song.Category)) categories.Add(song.Category);
        }

        // ---------------------------------------------------------------- song packs

        // Where packs are looked for. The plugin's own folder comes first, but the others matter
        // because people copy a pack folder whatever they are told to do with it, and a pack that
        // is found in the wrong place simply never appears. Checking is cheap; a folder with no
        // packs in it costs one directory listing.
        private static List<string> PackRoots()
        {
            List<string> roots = new List<string>();
            // The plugin's own packs folder is listed first, so ScanPacks meets its packs before
            // any others. A pack id found there wins over the same id elsewhere.
            if (!string.IsNullOrEmpty(packsPath)) roots.Add(packsPath);

            string plugins = PluginsDirectory(pluginPath);
            if (plugins != null)
            {
                try
                {
                    // Packs may also sit in a plugin folder one level further down.
                    string known = Path.Combine(plugins, "FateMusicPlayer", "packs");
                    // This is the direct "plugins/FateMusicPlayer/packs" location. The loop below
                    // also covers each plugin folder's own nested copy.
                    if (Directory.Exists(known)) roots.Add(known);
                    foreach (string plugin in Directory.GetDirectories(plugins))
                    {
                        string nested = Path.Combine(plugin, "FateMusicPlayer", "packs");
                        if (Directory.Exists(nested)) roots.Add(nested);
                    }
                }
                catch (Exception error) { log.LogWarning("Could not list " + plugins + ": " + error.Message); }
            }

            List<string> unique = new List<string>();
            foreach (string root in roots)
            {
                // This compares the strings only, ignoring case. The same folder written in two
                // different ways is not merged.
                bool clashes = false;
                foreach (string kept in unique)
                    if (string.Equals(kept, root, StringComparison.OrdinalIgnoreCase)) { clashes = true; break; }
                if (!clashes) unique.Add(root);
            }
            return unique;
        }

        private static string PluginsDirectory(string directory)
        {
            // Walk upward, at most six levels, until we find a folder called "plugins".
            string current = directory;
            // The start folder counts as the first of the six checks. The result has no trailing
            // slash, and null means no "plugins" folder was found within six levels.
            for (int step = 0; step < 6 && !string.IsNullOrEmpty(current); step++)
            {
                string trimmed = current.TrimEnd('\\', '/');
                if (string.Equals(Path.GetFileName(trimmed), "plugins", StringComparison.OrdinalIgnoreCase)) return trimmed;
                current = Path.GetDirectoryName(trimmed);
            }
            return null;
        }

        private static IEnumerable<KeyValuePair<string, List<Song>>> ScanPacks()
        {
            List<KeyValuePair<string, List<Song>>> packs = new List<KeyValuePair<string, List<Song>>>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string root in PackRoots())
            {
                string[] folders;
                // A root that cannot be listed is skipped, and the other roots are still scanned.
                try { folders = Directory.GetDirectories(root); }
                catch (Exception error) { log.LogWarning("Could not look in " + root + ": " + error.Message); continue; }

                foreach (string folder in folders)
                {
                    string manifest = Path.Combine(folder, "pack.json");
                    if (!File.Exists(manifest)) continue;

                    PackFile pack;
                    try
                    {
                        using (FileStream stream = File.OpenRead(manifest))
                        {
                            DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(PackFile));
                            // A manifest that fails to parse is skipped with a warning. One with
                            // no song list is skipped silently.
                            pack = (PackFile)json.ReadObject(stream);
                        }
                    }
                    catch (Exception error)
                    {
                        log.LogWarning("Skipping pack " + Path.GetFileName(folder) + ": " + error.Message);
                        continue;
                    }
                    if (pack == null || pack.Songs == null) { continue; }

                    // The pack id is taken from the manifest, cleaned up, and falls back to the
                    // folder name. The first folder to claim an id wins, and later ones are
                    // ignored without a log line.
                    string id = string.IsNullOrEmpty(pack.Id) ? Path.GetFileName(folder) : Sanitize(pack.Id);
                    if (!seen.Add(id)) { continue; }
                    List<Song> songsInPack = new List<Song>();

                    foreach (PackSong entry in pack.Songs)
                    {
                        if (entry == null || string.IsNullOrEmpty(entry.File)) continue;
                        // Entry paths are relative to the pack folder. An entry whose file is
                        // missing is skipped, and the rest of the pack still loads.
                        string path = Path.Combine(folder, entry.File);
                        if (!File.Exists(path)) { log.LogWarning("Pack " + id + " is missing " + entry.File); continue; }

                        Song song = new Song();
                        song.Id = "pack:" + id + ":" + Sanitize(entry.File);
                        song.Title = string.IsNullOrEmpty(entry.Title) ? Path.GetFileNameWithoutExtension(entry.File) : entry.Title;
                        BucketInfo placed = ResolveBucket(entry.Bucket);
                        // A bucket that resolves takes the game's category. Otherwise the pack's
                        // own category is used, then "Pack: <id>".
                        song.Category = placed != null ? CategoryForBucket(placed) : string.IsNullOrEmpty(entry.Category) ? "Pack: " + id : entry.Category;
                        song.BucketName = placed != null ? placed.Name : entry.Bucket;
                        song.BucketValue = placed != null ? placed.Value : BucketValue(entry.Bucket);
                        song.PackId = id;
                        song.FilePath = path;
                        song.Loop = entry.Loop == null || entry.Loop.Value;
                        song.Volume = entry.Volume == null ? 1f : Mathf.Clamp01(entry.Volume.Value);
                        song.LoopSeconds = entry.LoopSeconds == null ? 0f : Mathf.Clamp(entry.LoopSeconds.Value, 0f, MaxLoopSeconds);
                        songsInPack.Add(song);
                    }

                    // A pack with no playable songs is still returned, so its empty result shows
                    // up only in the warning.
                    packs.Add(new KeyValuePair<string, List<Song>>(id, songsInPack));
                    if (songsInPack.Count > 0)
                        log.LogInfo("Pack " + id + ": " + songsInPack.Count + " song(s) from " + folder);
                    else
                        log.LogWarning("Pack " + id + " in " + folder + " has no song it can play.");
                }
            }
            return packs;
        }

        // ---------------------------------------------------------------- editing from the screen

        internal static bool SetEnabled(Song song, bool enabled)
        {
            song.Enabled = enabled;
            Remember(song);
            return true;
        }

        // The reset covers the game's songs too, not only the plugin's files.
        internal static void ResetCategory(string category)
        {
            // The match is case-sensitive and compares against the category text exactly as shown.
            ResetWhere(song => song.Category == category);
        }

        internal static void ResetAll()
        {
            ResetWhere(null);
        }

        private static void ResetWhere(Func<Song, bool> match)
        {
            foreach (Song song in songs)
            {
                // A null match resets every row. Each row goes through Remember, which, with the
                // defaults, deletes its stored setting and saves each time.
                if (match != null && !match(song)) continue;
                song.Enabled = true;
                song.Selected = false;
                Remember(song);
            }
            // The final Save writes the result even if the list is empty.
            Save();
        }

        // Snapped to a tenth of a second.
        internal static void SetLoopSeconds(Song song, float seconds)
        {
            // For example, 3.47 becomes 34.7, rounds to 35 and ends as 3.5. A value of 12 is first
            // clamped to 10.
            float snapped = Mathf.Round(Mathf.Clamp(seconds, 0f, MaxLoopSeconds) / StepTenth) * StepTenth;
            song.LoopSeconds = snapped;
            // The save is delayed because a drag calls this many times a second.
            Remember(song, false);
            SaveLater();

            AudioLoader.PreviewLoopEdge(song.Id, song.FilePath, song.GameClip, snapped);
        }

        // ---------------------------------------------------------------- user songs

        // Takes the row and returns whether anything was removed.
        internal static bool RemoveUserSong(Song song)
        {
            // Only user imports can be removed. Game songs (those with a clip) and pack songs are
            // refused and return false.
            if (song == null || string.IsNullOrEmpty(song.Id) || song.GameClip != null || !string.IsNullOrEmpty(song.PackId))
                return false;

            int removed = data.Songs.RemoveAll(entry => entry != null && string.Equals(entry.Id, song.Id, StringComparison.OrdinalIgnoreCase));
            data.Settings.RemoveAll(setting => setting != null && string.Equals(setting.Id, song.Id, StringComparison.OrdinalIgnoreCase));
            // The stored setting is dropped even when no import matched. In that case nothing is
            // saved and the row stays.
            if (removed == 0) return false;

            // The file is saved before the in-memory row goes, and the category is removed once no
            // row uses it.
            Save();
            songs.RemoveAll(row => row != null && string.Equals(row.Id, song.Id, StringComparison.OrdinalIgnoreCase));
            if (!songs.Any(row => row != null && row.Category == song.Category)) categories.Remove(song.Category);
            log.LogInfo("Removed " + song.Title + " from " + song.Category + ".");
            return true;
        }

        internal static Song AddUserSong(string path, string category, string bucket, out List<string> replaced)
        {
            // One copy of a file in one place is one song.
            replaced = new List<string>();
            UserSong song = new UserSong();
            // The tick count keeps two imports of the same file apart. Sanitize caps the name part
            // at 48 characters.
            song.Id = "user:" + DateTime.UtcNow.Ticks + ":" + Sanitize(Path.GetFileName(path));
            song.Title = Path.GetFileNameWithoutExtension(path);
            song.Bucket = bucket;
            song.File = path;
            song.Loop = true;
            song.Volume = 1f;

            // Only an earlier import of the same file into the same place is replaced. Its id is
            // reported through replaced, and its setting and row are removed.
            string key = ImportKey(song);
            for (int index = data.Songs.Count - 1; index >= 0; index--)
            {
                UserSong old = data.Songs[index];
                if (old == null || string.IsNullOrEmpty(old.File)) continue;
                if (!string.Equals(ImportKey(old), key, StringComparison.OrdinalIgnoreCase)) continue;

                // Only the same file going into the same place counts. The same file in a different
                // slot is a deliberate second placement.
                replaced.Add(old.Id);
                data.Songs.RemoveAt(index);
                data.Settings.RemoveAll(setting => setting != null && string.Equals(setting.Id, old.Id, StringComparison.OrdinalIgnoreCase));
                songs.RemoveAll(row => row != null && string.Equals(row.Id, old.Id, StringComparison.OrdinalIgnoreCase));
            }
            data.Songs.Add(song);
            Save();

            // The new row then goes through the same settings path as a scan, so it gets the same
            // defaults and clamping.
            Song row = UserSongRow(song);
            Dictionary<string, SongSetting> settings = new Dictionary<string, SongSetting>(StringComparer.OrdinalIgnoreCase);
            foreach (SongSetting setting in data.Settings)
                if (setting != null && !string.IsNullOrEmpty(setting.Id)) settings[setting.Id] = setting;
            Add(row, settings);
            log.LogInfo("Added " + row.Title + " to " + row.Category + ".");
            return row;
        }

        // The bucket a row in this category is stored under, so a new song can be imported into the
        // same place the player was already listening.
        internal static string BucketForCategory(string category)
        {
            // This returns the first row's bucket, which is null for a category with no rows. A
            // category holding several slots gives only the first one met.
            foreach (Song song in songs) if (song.Category == category) return song.BucketName;
            return null;
        }

        // ---------------------------------------------------------------- buckets, categories, naming

        // A bucket may be a number ("9") or one of the game's names ("Music_Town") in the file.
        private static BucketInfo ResolveBucket(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            int value;
            // A number is looked up with GameMusic.FindBucket directly, so it is not limited to
            // the music buckets the name matches below use.
            if (int.TryParse(text, out value)) return GameMusic.FindBucket(value);

            // A bucket name can also arrive spelled the way the screen's category page reads
            // ("Town Music" rather than "Music_Town").
            List<BucketInfo> buckets = MusicBuckets();
            foreach (BucketInfo bucket in buckets)
                if (string.Equals(bucket.Name, text, StringComparison.OrdinalIgnoreCase)) return bucket;
            foreach (BucketInfo bucket in buckets)
                if (string.Equals(CategoryForBucket(bucket), text, StringComparison.OrdinalIgnoreCase)) return bucket;
            foreach (BucketInfo bucket in buckets)
            {
                // And without the screen's " Music" suffix.
                string shown = CategoryForBucket(bucket).Replace(" Music", string.Empty);
                if (string.Equals(shown, text, StringComparison.OrdinalIgnoreCase)) return bucket;
            }
            return null;
        }

        internal static int BucketValue(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            int value;
            if (int.TryParse(name, out value)) return value;
            // This searches every game bucket, not only music ones. Unknown names and empty input
            // give -1.
            foreach (BucketInfo bucket in GameMusic.Buckets())
                if (string.Equals(bucket.Name, name, StringComparison.OrdinalIgnoreCase)) return bucket.Value;
            return -1;
        }

        private static void Remember(Song song)
        {
            Remember(song, true);
        }

        // A setting that is simply the default is stored as no setting at all - writing back rows
        // that each say "enabled, not selected" just makes the file grow for no reason.
        private static void Remember(Song song, bool save)
        {
            SongSetting setting = data.Settings.FirstOrDefault(s => s != null && string.Equals(s.Id, song.Id, StringComparison.OrdinalIgnoreCase));
            // Trims of 0.01 s or less count as none.
            bool interesting = !song.Enabled || song.Selected || song.LoopSeconds > 0.01f;

            if (!interesting)
            {
                // A setting that is back to the default is removed and not saved as a row.
                if (setting != null) data.Settings.Remove(setting);
                if (save) Save();
                return;
            }

            if (setting == null)
            {
                setting = new SongSetting { Id = song.Id };
                data.Settings.Add(setting);
            }
            setting.Enabled = song.Enabled;
            setting.Selected = song.Selected;
            setting.LoopSeconds = song.LoopSeconds > 0.01f ? (float?)song.LoopSeconds : null;
            if (save) Save();
        }

        // Reads a raw asset name (e.g. "08_Infrastructures_Dungeon") as words.
        internal static string FriendlyTitle(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Untitled";
            // For example, "08_Infrastructures_Dungeon" becomes "08 Infrastructures Dungeon".
            string cleaned = raw.Replace('_', ' ').Replace('-', ' ').Trim();

            StringBuilder output = new StringBuilder(cleaned.Length + 8);
            for (int index = 0; index < cleaned.Length; index++)
            {
                char current = cleaned[index];
                // A space goes before a capital that follows a lowercase letter or a digit, so
                // "MainMenu" becomes "Main Menu". Runs of capitals such as "UI" stay together.
                if (index > 0 && char.IsUpper(current) && !char.IsUpper(cleaned[index - 1]) && cleaned[index - 1] != ' ')
                    output.Append(' ');
                output.Append(current);
            }
            return output.ToString();
        }

        // Only the places a player would actually look for music become sections. The game's own
        // list also holds every sound effect, and a section full of footsteps helps nobody.
        private static List<BucketInfo> MusicBuckets()
        {
            List<BucketInfo> all = GameMusic.Buckets();
            List<BucketInfo> music = new List<BucketInfo>();
            foreach (BucketInfo bucket in all)
                if (IsMusic(bucket)) music.Add(bucket);
            // When no bucket looks like music, every bucket is offered, so the list is never empty
            // just because of naming.
            if (music.Count == 0) music = all;

            // Rows are sorted intro first, then town, then dungeon, then the rest. Ties are broken
            // by slot number, and this decides the section order in Scan.
            music.Sort(CompareBuckets);
            return music;
        }

        private static bool IsMusic(BucketInfo bucket)
        {
            if (bucket == null) return false;
            if (IsIntro(bucket)) return true;
            if (Contains(bucket.Name, "Music")) return true;
            return Contains(bucket.EditorName, "Music");
        }

        private static bool IsIntro(BucketInfo bucket)
        {
            if (bucket == null) return false;
            if (Contains(bucket.Name, "Intro")) return true;
            return Contains(bucket.EditorName, "Intro");
        }

        private static int CompareBuckets(BucketInfo left, BucketInfo right)
        {
            int rank = Rank(left).CompareTo(Rank(right));
            if (rank != 0) return rank;
            return left.Value.CompareTo(right.Value);
        }

        private static int Rank(BucketInfo bucket)
        {
            if (IsIntro(bucket)) return 0;
            if (IsTown(bucket)) return 1;
            // The intro and town checks come first, so a name containing both "Town" and "Dungeon"
            // ranks as town.
            if (Contains(bucket.Name, "Dungeon")) return 2;
            return 3;
        }

        private static bool IsTown(BucketInfo bucket)
        {
            return Contains(bucket.Name, "Temple") || Contains(bucket.Name, "Town");
        }

        private static bool Contains(string text, string value)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string CategoryForBucket(BucketInfo bucket)
        {
            // The order of these checks decides which label wins when a name contains several of
            // the keywords.
            if (IsIntro(bucket)) return "Intro Music";
            if (IsTown(bucket)) return "Town Music";
            if (Contains(bucket.Name, "Dungeon")) return "Dungeon Music";
            if (Contains(bucket.Name, "FateChoice")) return "Fate Choice Music";

            // Otherwise the game's own label.
            if (!string.IsNullOrEmpty(bucket.EditorName)) return FriendlyTitle(bucket.EditorName);

            return CategoryForBucketName(bucket.Name);
        }

        internal static string CategoryForBucketName(string bucketName)
        {
            if (string.IsNullOrEmpty(bucketName)) return "Other music";
            string lower = bucketName.ToLowerInvariant();
            if (lower.Contains("intro")) return "Intro Music";
            // "dungeon" is checked before "town", which is the reverse of the order in
            // CategoryForBucket.
            if (lower.Contains("dungeon")) return "Dungeons";
            if (lower.Contains("templefate") || lower.Contains("town") || lower.Contains("village")) return "Town";
            if (lower.Contains("fatechoice")) return "Fate events";
            if (lower.Contains("boss")) return "Bosses";
            // Any name starting with "music_" lands here unless an earlier keyword matched first.
            // "mainmenu" already contains "menu".
            if (lower.StartsWith("music_") || lower.Contains("mainmenu") || lower.Contains("menu")) return "Main menu";
            return "Other music";
        }

        internal static string Sanitize(string text)
        {
            // Empty input becomes "item", so ids never end in an empty part.
            if (string.IsNullOrEmpty(text)) return "item";
            StringBuilder output = new StringBuilder(text.Length);
            foreach (char current in text)
                output.Append(char.IsLetterOrDigit(current) || current == '.' || current == '_' || current == '-' ? current : '_');
            string result = output.ToString();
            // Names longer than 48 characters are cut, so two long names sharing their first 48
            // characters give the same id.
            return result.Length > 48 ? result.Substring(0, 48) : result;
        }
    }
}
