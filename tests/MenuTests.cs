/*
 * Drives one shared running game through Game.Run command scripts and checks the music player's
 * rows in the mod menu: the full layout, the compact three-rows-a-song layout chosen by config
 * OlderApi, the row cap, and toggling, previewing, loop timers, adding, removing, resetting and
 * exporting songs. The tests share that game and its library, so any test that changes state puts
 * it back in a finally block. It does this by toggling again, removing the added song, or pressing
 * packs.rescan after a config change. Tests that need a fresh save call Game.Start on a folder
 * from Temporary. File windows are answered by Pick, which drives xdotool from a background task
 * while the commands run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using PrisaDex.ModMenu;
using Tableflip;
using UnityEngine;
using Xunit;

namespace FateMusicPlayer.Tests
{
    public class MenuTests
    {
        [Fact]
        public void FullLayoutHasARowPerSongAndTheirActions()
        {
            // A single module of type TrackModule marks the full layout; the compact test checks
            // that the module is of another type.
            Assert.IsType<TrackModule>(ModMenuApi.Modules.Single());
            ModSetting[] rows = ModMenuApi.Rows().ToArray();
            // Song packs is skipped because its rows are pack actions and notes. Every other
            // category must be its song rows followed by exactly one ADD SONG row, last.
            foreach (IGrouping<string, ModSetting> category in rows.Where(row => row.Category != "Song packs").GroupBy(row => row.Category))
            {
                Assert.Equal("ADD SONG", category.Last().Label);
                Assert.All(category.Take(category.Count() - 1), row => Assert.StartsWith("song.", row.Id));
            }
            // The player's pinned song reports value 2, which the loop timer test restores at its
            // end. It has a Remove action, while the game's own track below has none.
            Assert.Contains(rows, row => row.Id == "song.user:pinned" && row.GetValue() == 2f && row.Remove != null);
            Assert.Contains(rows, row => row.Id == "song.game:2:0:03_Deep_Halls" && row.Remove == null);
            // Only two pressable rows belong to Song packs, and in this order: export first, then
            // rescan.
            Assert.Equal(new[] { "EXPORT SONG PACK", "RESCAN SONG PACKS" }, rows.Where(row => row.Press != null && row.Category == "Song packs").Select(row => row.Label));
            Assert.Contains(rows, row => row.Id == "packs.note");
            // The limit note only appears once the song count passes the menu's cap, as the cap
            // test shows.
            Assert.DoesNotContain(rows, row => row.Id == "limit.note");
        }

        [Fact]
        public void OlderMenuGetsThreeRowsPerSong()
        {
            // Songs are counted in the full layout first, so that each compact row kind can be
            // checked to cover exactly that many songs.
            int songs = ModMenuApi.Rows().Count(row => row.Id.StartsWith("song."));
            try
            {
                // The layout switch takes effect on a rescan; the wait gives the rescan time to
                // finish before rows are read.
                Game.Run("config OlderApi true", "press packs.rescan", "wait 0.5");
                ModSetting[] rows = ModMenuApi.Rows().ToArray();
                Assert.IsNotType<TrackModule>(ModMenuApi.Modules.Single());
                Assert.Equal(songs, rows.Count(row => row.Id.StartsWith("on.") && row.SetOn != null));
                Assert.Equal(songs, rows.Count(row => row.Id.StartsWith("preview.") && row.Press != null));
                Assert.Equal(songs, rows.Count(row => row.Id.StartsWith("loop.") && row.SetValue != null));
            }
            finally
            {
                // Switches back to the full layout so later tests see the rows they expect.
                Game.Run("config OlderApi false", "press packs.rescan", "wait 0.5");
            }
        }

        [Fact]
        public void SongsPastTheMenusCapAreLeftOutWithANote()
        {
            // Writes 260 town songs into one pack, which is more than the menu can hold.
            string pack = PackTests.Pack("big-pack", string.Join(",", Enumerable.Range(0, 260).Select(n => "{\"bucket\":\"Music_Town\",\"file\":\"" + n + ".wav\"}")));
            // Every listed file is written as a short WAV so that no entry is dropped as missing.
            for (int n = 0; n < 260; n++) Game.Wav(Path.Combine(pack, n + ".wav"), 0.1f);
            try
            {
                // 256 rows, less the four pack rows and one ADD SONG row for each of the five categories.
                Assert.Contains("Registered with FATE Mod Menu: 247 song row(s)", Game.Run("press packs.rescan", "wait 0.5"));
                Assert.Contains(ModMenuApi.Rows(), row => row.Id == "limit.note");
                // The total row count lands exactly on the 256 cap, note included.
                Assert.Equal(256, ModMenuApi.Rows().Count());
                // A third of those rows, for three rows a song.
                Assert.Contains("(compact): 82 song row(s)", Game.Run("config OlderApi true", "press packs.rescan", "wait 0.5"));
                Assert.Contains(ModMenuApi.Rows(), row => row.Id == "limit.note");
                // 82 songs at three rows each make 246 rows; adding four pack rows and five ADD
                // SONG rows gives 255, which is inside the allowed range.
                Assert.InRange(ModMenuApi.Rows().Count(), 254, 256);
            }
            finally
            {
                // Removing the pack and rescanning in the full layout clears the cap rows for
                // later tests.
                Directory.Delete(pack, true);
                Game.Run("config OlderApi false", "press packs.rescan", "wait 0.5");
            }
        }

        [Fact]
        public void WithoutTheMenuTheWarningComesAfterTenSecondsWhileMusicPlays()
        {
            // A fresh game without the menu takes a status before and after the ten-second mark,
            // then starts town music and takes another status.
            string output = Game.Start(Temporary(), "--without-menu", "wait 8", "status", "wait 4", "play Music_Town", "wait 0.1", "status");
            int warning = output.IndexOf("FATE Mod Menu API was not found", StringComparison.Ordinal);
            // The warning text must come later in the output than the 9.50 s time stamp; the
            // output is passed along so a failure shows it.
            Assert.True(warning > output.IndexOf("time 9.50s", StringComparison.Ordinal), output);
            // After the warning, the game's own town track is still playing on channel 1.
            Assert.Contains("Music channel 1: 02_Village_", output.Substring(warning));
        }

        [Fact]
        public void TurningASongOffIsSavedAndObeyed()
        {
            const string row = "song.game:1:0:02_Village_Square";
            try
            {
                Game.Run("toggle " + row);
                Assert.Contains("\"enabled\":false,\"id\":\"game:1:0:02_Village_Square\"", Game.Library);
                // The slot picks among its songs, so this repeats four times. With Square off,
                // Night must be the only 02_ clip every time.
                for (int time = 0; time < 4; time++)
                {
                    Game.Run("stop", "play Music_Town");
                    Assert.Equal(new[] { "02_Village_Night" }, Game.PlayingClips().Where(clip => clip.StartsWith("02_")));
                }
            }
            finally
            {
                // Toggling again turns the song back on.
                Game.Run("toggle " + row);
            }
            // Once the song is back on, its entry disappears from the library, so only changed
            // songs are stored.
            Assert.DoesNotContain("02_Village_Square", Game.Library);
        }

        [Fact]
        public void PreviewPlaysFiveSecondsWithTheGamesMusicMuted()
        {
            Game.Run("stop", "play Music_Town");
            // This is the game's own playing music channel, the one a preview must mute.
            AudioSource channel = AudioManager.Instance.audioSourceMusicChannels.Single(source => source.isPlaying);
            ModSetting row = Row("song.game:3:0:04_Crossroads");
            Game.Run("press " + row.Id);
            Assert.NotNull(Game.Playing("04_Crossroads"));
            Assert.Equal(0f, channel.volume);
            Assert.True(row.IsPlaying());
            // Waits just past the five-second preview.
            Game.Run("wait 5.1");
            Assert.Null(Game.Playing("04_Crossroads"));
            // The channel's volume comes back to 0.7, checked to two decimal places.
            Assert.Equal(0.7f, channel.volume, 2);
            Assert.False(row.IsPlaying());

            // A preview stopped early by command must also give the game's channel its volume
            // back.
            Game.Run("press song.user:intro", "wait 0.2");
            Assert.NotNull(Game.Playing("intro"));
            Game.Run("stop song.user:intro");
            Assert.Null(Game.Playing("intro"));
            Assert.Equal(0.7f, channel.volume, 2);
        }

        [Fact]
        public void LoopTimerIsSnappedSavedOnceSettledAndPreviewed()
        {
            ModSetting row = Row("song.user:pinned");
            try
            {
                // Sliding to 3.47 snaps the loop timer to 3.5. The value is not written to the
                // library straight away.
                Game.Run("stop", "slide " + row.Id + " 3.47");
                Assert.Equal(3.5f, row.GetValue(), 3);
                Assert.DoesNotContain("\"loopSeconds\":3.5", Game.Library);
                // The end of the 50 s song first, then a crossfade into its start.
                Game.Run("wait 0.1");
                // The tail source plays near the song's end, between 45.2 s and 45.6 s.
                Assert.InRange(Edge("tail").time, 45.2f, 45.6f);
                Game.Run("wait 1.4");
                Assert.InRange(Edge("head").time, 0f, 0.5f);
                // About 1.5 s after the slide, the settled value has been saved.
                Assert.Contains("\"loopSeconds\":3.5", Game.Library);
                Game.Run("slide " + row.Id + " 12");
                // A request for 12 is held at the top of the range, 10.
                Assert.Equal(10f, row.GetValue());
            }
            finally
            {
                // Restores the 2 s timer, lets it save, and stops the preview.
                Game.Run("slide " + row.Id + " 2", "wait 1", "stop " + row.Id);
            }
        }

        [Fact]
        public void AddSongPutsTheFileInTheCategorysSlotInPlace()
        {
            // Writes a 25 s WAV inside the game's music folder.
            string file = Game.Wav(Path.Combine(Game.Folder, "music", "added.wav"), 25f);
            Pick("Add a song", file, "press Boss Music.add");
            // The same file is picked a second time, yet the Single call below requires exactly
            // one row labelled added.
            Pick("Add a song", file, "press Boss Music.add");
            ModSetting[] boss = ModMenuApi.Rows().Where(row => row.Category == "Boss Music").ToArray();
            ModSetting added = boss.Single(row => row.Label == "added");
            // The new song sits just before ADD SONG, which stays the last row of Boss Music.
            Assert.Same(added, boss[boss.Length - 2]);
            // The library's JSON escapes each / in the path as \/, so the expected text is escaped
            // the same way.
            Assert.Contains("\"bucket\":\"Music_Boss\",\"file\":\"" + file.Replace("/", "\\/") + "\"", Game.Library);
            try
            {
                Game.Run("stop", "play Music_Boss", "wait 0.2");
                Assert.NotNull(Game.Playing("added"));
            }
            finally
            {
                // Removing the song leaves the Boss Music slot and library as they were.
                Game.Run("stop", "remove " + added.Id);
            }
        }

        [Fact]
        public void AddSongRefusesOtherFilesAndCancelChangesNothing()
        {
            string library = Game.Library;
            string notes = Path.Combine(Game.Folder, "music", "notes.txt");
            File.WriteAllText(notes, "not a song");
            // A text file is refused, and the refusal text is shown on screen.
            Assert.Contains("[screen] shows: Use an .ogg, .wav or .mp3 file.", Pick("Add a song", notes, "press Town Music.add", "wait 0.1"));
            // With a null path, Pick presses Escape, which cancels the window.
            Pick("Add a song", null, "press Town Music.add");
            // Neither the refused file nor the cancel may change the saved library.
            Assert.Equal(library, Game.Library);
        }

        [Fact]
        public void RemovingAPlayersSongTakesItOutOfTheLibraryAndTheMenu()
        {
            // spare is one of the player's own songs, so it can be removed.
            Game.Run("remove song.user:spare", "wait 0.5");
            Assert.DoesNotContain("user:spare", Game.Library);
            Assert.DoesNotContain(ModMenuApi.Rows(), row => row.Id == "song.user:spare");
        }

        [Fact]
        public void ResetTurnsEverySongOnAndUnpinsItAndSaves()
        {
            string folder = Temporary();
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            string library = Path.Combine(folder, "BepInEx", "config", "library.json");
            // Seeds a library where a town song is off and the dungeon track is pinned (selected).
            File.WriteAllText(library, "{\"version\":1,\"settings\":[{\"id\":\"game:1:0:02_Village_Square\",\"enabled\":false},"
                + "{\"id\":\"game:2:0:03_Deep_Halls\",\"enabled\":true,\"selected\":true}],\"userSongs\":[]}");
            // Resetting Town Music drops the town entry but leaves the dungeon pin in place.
            Game.Start(folder, "", "reset Town Music");
            Assert.DoesNotContain("02_Village_Square", File.ReadAllText(library));
            Assert.Contains("\"selected\":true", File.ReadAllText(library));
            // Resetting everything leaves an empty settings list.
            Game.Start(folder, "", "resetall");
            Assert.Contains("\"settings\":[]", File.ReadAllText(library));
        }

        [Fact]
        public void ExportWritesAPackThatBringsTheSongsBack()
        {
            // The space in the chosen name comes back as My_Songs in the folder inside the
            // archive.
            string zip = Path.Combine(Temporary(), "My Songs.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            Pick("Export song pack", zip, "press packs.export");
            const string root = "BepInEx/plugins/FateMusicPlayer/packs/My_Songs/";
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                string[] names = archive.Entries.Select(entry => entry.FullName).ToArray();
                Assert.Contains("README.md", names);
                Assert.Contains(root + "pack.json", names);
                Assert.Contains(root + "pinned.wav", names);
                Assert.Contains(root + "intro.wav", names);
                // The archive's manifest.json has to name the plugin's package string.
                using (StreamReader manifest = new StreamReader(archive.GetEntry("manifest.json").Open()))
                    Assert.Contains("\"GarreRel-FATE_MusicPlayer-0.4.3\"", manifest.ReadToEnd());
            }
            try
            {
                // Extracting into the game folder installs the pack just as a player would.
                ZipFile.ExtractToDirectory(zip, Game.Folder);
                Game.Run("press packs.rescan", "wait 0.5");
                // The exported pinned song returns as a pack song with its label and its Dungeon
                // Music category kept.
                Assert.Contains(ModMenuApi.Rows(), row => row.Id == "song.pack:My_Songs:pinned.wav" && row.Label == "pinned song" && row.Category == "Dungeon Music");
            }
            finally
            {
                // Deletes the installed pack and rescans so its rows go away.
                Directory.Delete(Path.Combine(Game.Packs, "My_Songs"), true);
                Game.Run("press packs.rescan", "wait 0.5");
            }
        }

        [Fact]
        public void ExportWithNoSongsOfYourOwnGivesTheMessageAndNoWindow()
        {
            // A fresh game has no songs of its own, so export only shows the message; no window
            // opens, so Pick isn't needed.
            Assert.Contains("[screen] shows: There are no songs of your own to export yet.", Game.Start(Temporary(), "", "press packs.export", "wait 0.1"));
        }

        [Fact]
        public void MessageShowsThenGoesOnceItsTimeIsUp()
        {
            Game.Run("wait 4.5");
            // One second after the rescan, its message is up and has not yet gone.
            string output = Game.Run("press packs.rescan", "wait 1");
            Assert.Contains("[screen] shows: Song packs rescanned.", output);
            Assert.DoesNotContain("[screen] gone: Song packs rescanned.", output);
            // Four more seconds later, the same message is reported gone.
            Assert.Contains("[screen] gone: Song packs rescanned.", Game.Run("wait 4"));
        }

        private static ModSetting Row(string id)
        {
            // Single fails the test if the row is missing or appears more than once.
            return ModMenuApi.Rows().Single(row => row.Id == id);
        }

        private static AudioSource Edge(string part)
        {
            // The loop player's two sources are told apart by the head or tail ending of their
            // name.
            return UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(source => source.isPlaying && source.name == "FATE Music Player loop " + part);
        }

        private static string Temporary()
        {
            // Returns a new, unused folder path under other; it is not created here.
            return Path.Combine(Game.Folder, "other", Guid.NewGuid().ToString("N"));
        }

        /// <summary>Runs the commands while xdotool answers the file window they open: a path typed in, or Escape.</summary>
        private static string Pick(string window, string path, params string[] commands)
        {
            // The answer runs in the background because Game.Run blocks while the file window is
            // open.
            Task answer = Task.Run(() =>
            {
                // search --sync waits until a window with that name exists, then pauses briefly
                // before typing.
                Xdotool("search --sync --name \"" + window + "\" sleep 0.3");
                // The box is cleared with plain keys: a modifier can be lost on the way.
                Xdotool(path == null ? "key Escape" : "key End key --repeat 40 BackSpace type --delay 5 \"" + path + "\"");
                // Return confirms the typed path.
                if (path != null) Xdotool("key Return");
                // A window still open then, because a key went astray, is closed, so the test fails instead of waiting on it.
                Xdotool("sleep 2 search --name \"" + window + "\" key Escape key Escape");
            });
            string output = Game.Run(commands);
            // Waits up to 30 s for the answer to finish. If the window never opened, the --sync
            // search never returns, and this fails with the message.
            Assert.True(answer.Wait(30000), "the file window did not open");
            return output;
        }

        private static void Xdotool(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is read to its end and dropped before waiting for exit, so a full
                // pipe can't hold up the process.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }
    }
}
