/*
 * Tests slot music by asking the game to play a slot and checking which clips are playing.
 * Untouched slots keep the game's tracks, while player songs play once loaded and pinned songs
 * always win. Slots with every song off stay silent. Also covered: the loop crossfade, dungeon and
 * title screen takeover, the game's stop, the Enabled setting at runtime and at startup, and
 * volume when the mixer has no music group. Tests rely on the shared library, where the dungeon
 * slot has the pinned song and the title slot has intro.
 */
using System.IO;
using System.Linq;
using Tableflip;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace FateMusicPlayer.Tests
{
    public class SlotMusicTests
    {
        [Fact]
        public void UntouchedSlotKeepsTheGamesTrack()
        {
            Game.Run("stop", "play Music_Town");
            Assert.Contains(Game.PlayingClips(), clip => clip.StartsWith("02_Village_"));
        }

        [Fact]
        public void PlayersSongPlaysOnceLoadedWithTheGamesTrackKeptOff()
        {
            Game.Run("stop", "play Music_FateChoice");
            // Right after the slot is played, neither the player's song, still loading, nor the
            // game's own track is playing.
            Assert.Null(Game.Playing("fate"));
            Assert.Null(Game.Playing("04_Crossroads"));
            Game.Run("wait 0.2");
            // Once loaded, the player's song plays; the game's track was never started.
            Assert.NotNull(Game.Playing("fate"));
        }

        [Fact]
        public void PinnedSongIsAlwaysTheOne()
        {
            for (int time = 0; time < 4; time++)
            {
                Game.Run("stop", "play DungeonMusic", "wait 0.2");
                Assert.NotNull(Game.Playing("pinned"));
                // The pinned song plays on the player's own sources, so none of the game's music
                // channels may be playing.
                Assert.DoesNotContain(AudioManager.Instance.audioSourceMusicChannels, channel => channel.isPlaying);
            }
        }

        [Fact]
        public void SlotWithEverySongOffStaysSilent()
        {
            // The slot played last has every song off, so not even the earlier town track may keep
            // a game channel playing.
            Game.Run("stop", "play Music_Town", "play Music_Boss", "wait 0.5");
            Assert.DoesNotContain(AudioManager.Instance.audioSourceMusicChannels, channel => channel.isPlaying);
        }

        [Fact]
        public void LoopTimerCrossfadesTheEndIntoTheStart()
        {
            // The pinned song is 50 s long with a 2 s loop timer.
            Game.Run("stop", "play DungeonMusic", "wait 0.2", "wait 48.8");
            // 49 s into the 50 s song, the ending copy and the restarted copy both play.
            AudioSource[] both = UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(source => source.isPlaying && source.clip.name == "pinned").ToArray();
            Assert.Equal(2, both.Length);
            // The restarted copy is 0.5 s to 1.5 s in.
            Assert.InRange(both.Min(source => source.time), 0.5f, 1.5f);
            // The two volumes add up to about 1, so the overall loudness holds steady through the
            // crossfade.
            Assert.InRange(both.Sum(source => source.volume), 0.95f, 1.05f);
            Game.Run("wait 1.5");
            Assert.InRange(Game.Playing("pinned").time, 2f, 3f);
            // After the crossfade, one source is left, at full volume.
            Assert.Equal(1f, Game.Playing("pinned").volume, 2);
            // A preview over the song's end mutes it while it stops; the loop goes on afterwards.
            Game.Run("wait 44", "press song.user:intro", "wait 6");
            // Six seconds after the preview starts, the pinned song is still playing.
            Assert.NotNull(Game.Playing("pinned"));
        }

        [Fact]
        public void DungeonFloorsMusicIsTakenOver()
        {
            Game.Run("stop", "dungeon", "wait 0.2");
            // The dungeon command's own track is replaced by the pinned song.
            Assert.Null(Game.Playing("03_Deep_Halls"));
            Assert.NotNull(Game.Playing("pinned"));
        }

        [Fact]
        public void TitleScreenPrefersThePlayersOwnSongs()
        {
            // The first opening has the song loaded; the second plays it at once.
            Game.Run("stop", "title", "wait 0.5", "stop", "title");
            Assert.NotNull(Game.Playing("intro"));
            Assert.Null(Game.Playing("01_Title_Theme"));
        }

        [Fact]
        public void GamesStopMusicStopsTheLoopPlayerToo()
        {
            Game.Run("stop", "play DungeonMusic", "wait 0.2");
            Assert.NotNull(Game.Playing("pinned"));
            Game.Run("stop", "wait 0.2");
            Assert.Null(Game.Playing("pinned"));
        }

        [Fact]
        public void EnabledOffLeavesTheGamesOwnMusicEverywhere()
        {
            try
            {
                Game.Run("stop", "config Enabled false", "play DungeonMusic", "wait 0.2");
                // With Enabled off at runtime, played slots, the title screen and the dungeon all
                // keep the game's tracks.
                Assert.NotNull(Game.Playing("03_Deep_Halls"));
                Assert.Null(Game.Playing("pinned"));
                Game.Run("stop", "title", "wait 0.2");
                Assert.NotNull(Game.Playing("01_Title_Theme"));
                Game.Run("stop", "dungeon", "wait 0.2");
                Assert.NotNull(Game.Playing("03_Deep_Halls"));
                Assert.Null(Game.Playing("pinned"));
            }
            finally
            {
                // Turns the player back on and resets the dungeon and music state for later tests.
                Game.Run("config Enabled true", "dungeon", "stop");
            }
        }

        [Fact]
        public void EnabledOffInTheCfgAtStartLeavesTheGamesOwnMusic()
        {
            // The dungeon slot's one song is off, which silences it while the player is enabled.
            string config = Path.Combine(Game.Folder, "other", "disabled", "BepInEx", "config");
            Directory.CreateDirectory(config);
            // The cfg turns the player off before start.
            File.WriteAllText(Path.Combine(config, "garrerel.musicplayer.cfg"), "[General]\nEnabled = false\n");
            File.WriteAllText(Path.Combine(config, "library.json"), "{\"settings\":[{\"id\":\"game:2:0:03_Deep_Halls\",\"enabled\":false}]}");
            // The game's dungeon track must play, even though the library has it off.
            string output = Game.Start(Path.Combine(Game.Folder, "other", "disabled"), "", "play DungeonMusic", "wait 0.2", "status");
            Assert.Contains("Music channel 1: 03_Deep_Halls", output);
        }

        [Fact]
        public void WithoutAMusicGroupThePluginsSourcesFollowTheSavedVolume()
        {
            Game.Run("stop");
            // A new AudioManager with a master-only mixer takes the place of the current one, so
            // there is no music group to follow.
            new GameObject("AudioManager").AddComponent<AudioManager>().masterMixer = new AudioMixer("Master", "Master");
            try
            {
                Game.Run("volume 0.5", "play DungeonMusic", "wait 0.5");
                // With no group, the player's source takes the saved volume, and follows it when
                // it changes.
                Assert.Equal(0.5f, Game.Playing("pinned").volume, 2);
                Game.Run("volume 0.25", "wait 0.5");
                Assert.Equal(0.25f, Game.Playing("pinned").volume, 2);
            }
            finally
            {
                Game.Run("stop", "volume 1");
                // A fresh AudioManager with its default setup puts the normal manager back.
                new GameObject("AudioManager").AddComponent<AudioManager>();
            }
        }
    }
}
