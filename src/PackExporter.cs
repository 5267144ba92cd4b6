/*
 * Collects the player's own songs and writes them into a zip that a Thunderstore mod manager can
 * install. These are songs with a file behind them, no game clip and no pack id. Export picks the
 * songs, asks for a path through a dialog that blocks until the player answers, and turns every
 * failure into a logged and toasted message. WritePack gives each file a unique name inside the
 * archive and writes the manifest, README, pack.json and audio, all stored uncompressed. It then
 * reopens the zip through Verify. PackageName and Verify test names with the same character rule,
 * so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FateMusicPlayer
{
    /// <summary>
    /// Repackages the player's own - non game - songs as a Thunderstore package: manifest.json, README.md and a
    /// pack.json with per-track dispositions. The package is stored (not deflated): OGG and WAV do not shrink.
    /// </summary>
    static class PackExporter
    {
        /// <summary>
        /// ModId feeds the manifest dependency as ModId plus "-" plus the version, and Verify
        /// searches for that same prefix, so changing either constant changes both.
        /// </summary>
        const string Author = "GarreRel";
        const string ModName = "FATE_MusicPlayer";
        const string ModId = Author + "-" + ModName;

        /// <summary>Writes the package and returns its path, or null when the player backs out or there is nothing to export.</summary>
        internal static string Export()
        {
            // Only tracks the player added count as their own songs, and only those with a file behind them
            List<Song> own = Library.Songs.Where(song => song.GameClip == null && string.IsNullOrEmpty(song.PackId) && !string.IsNullOrEmpty(song.FilePath)).ToList();
            // Checked before the dialog, so the player is never asked for a path when nothing
            // would be written.
            if (own.Count == 0)
            {
                Message("There are no songs of your own to export yet. Use ADD SONG under a category first.");
                return null;
            }

            string zipPath = Dialogs.PickExportFile("FATE Music Pack.zip");
            if (string.IsNullOrEmpty(zipPath)) return null;

            try
            {
                // The pack id comes from the chosen file name without its extension and falls back
                // to "SongPack" when Sanitize leaves nothing.
                string packId = Library.Sanitize(Path.GetFileNameWithoutExtension(zipPath));
                if (string.IsNullOrEmpty(packId)) packId = "SongPack";

                int written = WritePack(zipPath, packId, own);
                Message("Exported " + written + " song(s) to " + zipPath + ". Requires " + ModId + "-" + FateMusicPlayerPlugin.Version + ".");
                return zipPath;
            }
            catch (Exception e)
            {
                if (FateMusicPlayerPlugin.LogSource != null) FateMusicPlayerPlugin.LogSource.LogError("Export failed: " + e);
                Message("Export failed: " + e.Message);
                return null;
            }
        }

        static int WritePack(string zipPath, string packId, List<Song> songs)
        {
            // Zip entry names use forward slashes; pack.json and every audio file go under this
            // folder, while manifest.json and README.md sit at the archive root.
            string packRoot = "BepInEx/plugins/FateMusicPlayer/packs/" + packId + "/";

            // Only songs whose file is still on disk make the pack; a track can have been deleted behind the player's back
            List<KeyValuePair<Song, string>> included = new List<KeyValuePair<Song, string>>();
            // Case-insensitive, so "Theme.ogg" and "theme.OGG" count as the same entry name.
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int missing = 0;

            foreach (Song song in songs)
            {
                if (!File.Exists(song.FilePath)) { missing++; if (FateMusicPlayerPlugin.LogSource != null) FateMusicPlayerPlugin.LogSource.LogWarning("Not exporting " + song.Title + ": " + song.FilePath + " is no longer there."); continue; }

                string file = Path.GetFileName(song.FilePath);
                string inside = file;
                // Two songs both called "theme.ogg" become "theme.ogg" and "theme-2.ogg", and a
                // third becomes "theme-3.ogg". The loop keeps counting until Add succeeds, so a
                // generated name that is already taken is passed over too.
                for (int n = 2; !taken.Add(inside); n++) inside = Path.GetFileNameWithoutExtension(file) + "-" + n + Path.GetExtension(file);
                included.Add(new KeyValuePair<Song, string>(song, inside));
            }

            // This reaches Export's catch, which logs it and shows "Export failed: " with this
            // message.
            if (included.Count == 0) throw new IOException("none of the song files are still on disk");

            // File.Create replaces any file at this path; the save dialog has already asked before
            // overwriting.
            using (FileStream stream = File.Create(zipPath))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // The manifest's track count is the included songs only; files missing from
                    // disk are not counted.
                    WriteEntry(archive, "manifest.json", BuildManifest(packId, included.Count));
                    WriteEntry(archive, "README.md", BuildReadme(packId, included));
                    WriteEntry(archive, packRoot + "pack.json", BuildPackJson(packId, included));

                    // One buffer is reused for every file copy, so memory use does not grow with
                    // track size.
                    byte[] buffer = new byte[81920];
                    foreach (KeyValuePair<Song, string> row in included)
                    {
                        ZipArchiveEntry entry = archive.CreateEntry(packRoot + row.Value, CompressionLevel.NoCompression);
                        using (Stream destination = entry.Open())
                            using (FileStream source = File.OpenRead(row.Key.FilePath))
                            {
                                int read;
                                while ((read = source.Read(buffer, 0, buffer.Length)) > 0) destination.Write(buffer, 0, read);
                            }
                    }
                }

            // Verify runs only after both using blocks have closed, so the archive is complete on
            // disk before it is read back.
            Verify(zipPath, packRoot);
            if (missing > 0) Message("Skipped " + missing + " song(s) whose file is no longer on disk.");
            return included.Count;
        }

        /// <summary>Opens the finished package again: a missing entry and an unusable name are reported now, not by Thunderstore.</summary>
        static void Verify(string zipPath, string packRoot)
        {
            string[] required = { "manifest.json", "README.md", packRoot + "pack.json" };
            using (ZipArchive archive = new ZipArchive(File.OpenRead(zipPath), ZipArchiveMode.Read))
            {
                foreach (string name in required)
                    if (archive.GetEntry(name) == null) throw new InvalidDataException("the package is missing " + name);

                using (StreamReader reader = new StreamReader(archive.GetEntry("manifest.json").Open()))
                {
                    string manifest = reader.ReadToEnd();
                    // This is a plain ordinal substring search over the manifest text, not a JSON
                    // parse.
                    if (manifest.IndexOf(ModId + "-", StringComparison.Ordinal) < 0) throw new InvalidDataException("the package does not depend on " + ModId);

                    // ManifestName returns null when the key is absent, and IsThunderstoreName
                    // rejects null, so the package is reported as unusable.
                    string name = ManifestName(manifest);
                    if (!IsThunderstoreName(name)) throw new InvalidDataException("Thunderstore cannot accept the package name \"" + name + "\"");
                }
            }
        }

        static void WriteEntry(ZipArchive archive, string name, string content)
        {
            ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.NoCompression);
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))   // no BOM: Thunderstore's own manifests are plain UTF-8
                writer.Write(content);
        }

        /// <summary>
        /// Builds the JSON by hand, and every string value goes through Json. Numbers use the
        /// invariant culture, so the decimal separator is always a dot. For example, volume 1.4 is
        /// clamped and written as "1", and a loop of 12.34 seconds is written as "12.3".
        /// </summary>
        static string BuildPackJson(string packId, List<KeyValuePair<Song, string>> songs)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("{\n");
            builder.Append("  \"id\": \"").Append(Json(packId)).Append("\",\n");
            builder.Append("  \"name\": \"").Append(Json(packId)).Append("\",\n");
            builder.Append("  \"author\": \"\",\n");
            builder.Append("  \"version\": \"1.0.0\",\n");
            builder.Append("  \"songs\": [\n");
            for (int i = 0; i < songs.Count; i++)
            {
                Song song = songs[i].Key;
                builder.Append("    {\n");
                // An untitled song is listed under its file name inside the archive.
                builder.Append("      \"title\": \"").Append(Json(string.IsNullOrEmpty(song.Title) ? songs[i].Value : song.Title)).Append("\",\n");
                builder.Append("      \"category\": \"").Append(Json(song.Category)).Append("\",\n");
                builder.Append("      \"bucket\": \"").Append(Json(song.BucketName)).Append("\",\n");
                builder.Append("      \"file\": \"").Append(Json(songs[i].Value)).Append("\",\n");
                builder.Append("      \"loop\": ").Append(song.Loop ? "true" : "false").Append(",\n");
                builder.Append("      \"volume\": ").Append(Mathf.Clamp01(song.Volume).ToString("0.###", CultureInfo.InvariantCulture)).Append(",\n");
                builder.Append("      \"loopSeconds\": ").Append(Mathf.Clamp(song.LoopSeconds, 0f, Library.MaxLoopSeconds).ToString("0.0", CultureInfo.InvariantCulture)).Append("\n");
                // Only the last song closes without a comma, because JSON does not allow a
                // trailing comma in an array.
                builder.Append("    }").Append(i == songs.Count - 1 ? "\n" : ",\n");
            }
            builder.Append("  ]\n}\n");
            return builder.ToString();
        }

        static string BuildManifest(string packId, int count)
        {
            // The manifest name goes through PackageName while pack.json and the README use packId
            // as it stands, so the two can differ.
            return "{\n  \"name\": \"" + Json(PackageName(packId)) + "\",\n" +
                "  \"version_number\": \"1.0.0\",\n" +
                "  \"website_url\": \"\",\n" +
                "  \"description\": \"" + "Song pack for FATE Music Player: " + count + " track(s).\",\n" +
                "  \"dependencies\": [\n" +
                "    \"" + ModId + "-" + FateMusicPlayerPlugin.Version + "\"\n" +
                "  ]\n}\n";
        }

        /// <summary>
        /// A name Thunderstore will accept into a package: three to 64 ASCII letters, digits and underscores. Bad characters
        /// are replaced, not skipped, and a name shorter than three characters becomes "SongPack".
        /// </summary>
        static string PackageName(string packId)
        {
            // "__My Pack!" becomes "__My_Pack_" and is then trimmed to "My_Pack". Null and
            // anything under three characters after trimming, such as "ab", give "SongPack".
            // Trimming happens before the 64-character cut, so a cut name can still end in an
            // underscore.
            StringBuilder builder = new StringBuilder(packId == null ? 0 : packId.Length);
            foreach (char character in packId ?? "SongPack")
                builder.Append(IsNameCharacter(character) ? character : '_');

            string name = builder.ToString().Trim('_');
            if (name.Length > 64) name = name.Substring(0, 64);
            return name.Length < 3 ? "SongPack" : name;
        }

        static bool IsNameCharacter(char character)
        {
            return (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9') || character == '_';
        }

        static bool IsThunderstoreName(string name)
        {
            // Allows up to 128 characters, while PackageName never produces more than 64.
            if (string.IsNullOrEmpty(name) || name.Length > 128) return false;
            foreach (char character in name) if (!IsNameCharacter(character)) return false;
            return true;
        }

        static string ManifestName(string manifest)
        {
            // Takes the first occurrence of the key; BuildManifest writes "name" before any other
            // key, so that is the one found.
            int start = manifest.IndexOf("\"name\": \"", StringComparison.Ordinal);
            if (start < 0) return null;
            start += "\"name\": \"".Length;
            int end = manifest.IndexOf('"', start);
            return end < 0 ? null : manifest.Substring(start, end - start);
        }

        static string BuildReadme(string packId, List<KeyValuePair<Song, string>> songs)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("# ").Append(packId).Append("\n\n");
            builder.Append("A song pack for **FATE Music Player**. Install it with r2modman or Thunderstore Mod Manager.\n\n");
            builder.Append("It declares ").Append(ModId).Append("-").Append(FateMusicPlayerPlugin.Version).Append(" as a dependency, so the player is installed with it.\n\n");
            builder.Append("Its songs appear in their own categories and play in the location slots they were exported for. ");
            builder.Append("It adds rows only; it never changes the songs that already exist, and removing this package removes exactly these tracks again.\n\n");
            builder.Append("## Songs\n\n");
            foreach (KeyValuePair<Song, string> row in songs) builder.Append("- ").Append(string.IsNullOrEmpty(row.Key.Title) ? row.Value : row.Key.Title).Append("\n");
            return builder.ToString();
        }

        static string Json(string value)
        {
            // Backslashes are escaped first so the backslashes added for quotes and newlines are
            // not doubled; carriage returns are dropped outright.
            return value == null ? "" : value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "");
        }

        internal static void Message(string text)
        {
            // Every message goes both to the log, when one exists, and to an on-screen toast.
            if (FateMusicPlayerPlugin.LogSource != null) FateMusicPlayerPlugin.LogSource.LogInfo(text);
            FateMusicPlayerPlugin.Toast(text);
        }
    }
}
