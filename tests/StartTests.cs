/*
 * Checks startup of the shared game: the loader's log and cfg, the library built from the game's
 * music slots, and a retry when the game's music list is still empty. The slot and song counts
 * match the shared game's music list.
 */
using System.IO;
using System.Linq;
using PrisaDex.ModMenu;
using Tableflip;
using Xunit;

namespace FateMusicPlayer.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsThePluginWithItsEnabledSetting()
        {
            Assert.Contains("FATE Music Player 0.4.3 loaded", Game.Log);
            Assert.Contains("Enabled = true", File.ReadAllText(Path.Combine(Game.Folder, "BepInEx", "config", "garrerel.musicplayer.cfg")));
        }

        [Fact]
        public void LibraryIsBuiltFromTheMusicSlotsOnceTheManagerIsThere()
        {
            string log = Game.Log;
            // Each category lists its song count and the slot indexes it draws from.
            Assert.Contains("Intro Music: 2 song(s) in slot(s) 0", log);
            Assert.Contains("Town Music: 2 song(s) in slot(s) 1", log);
            Assert.Contains("Dungeon Music: 2 song(s) in slot(s) 2", log);
            Assert.Contains("Music library built: 10 song(s) in 5 category(ies).", log);
            // The emptied boss slot is offered, but off.
            ModSetting boss = ModMenuApi.Rows().Single(row => row.Id == "song.slot:4");
            Assert.Equal("Boss Music", boss.Label);
            Assert.False(boss.GetOn());
        }

        [Fact]
        public void ScansAgainWhileTheGamesListIsEmpty()
        {
            AudioData[] list = AudioManager.Instance.mAudioDataMusicList;
            // Empties the game's music list for the rescan, then puts it back.
            AudioManager.Instance.mAudioDataMusicList = new AudioData[0];
            Game.Run("press packs.rescan", "wait 1");
            AudioManager.Instance.mAudioDataMusicList = list;
            // The retry succeeds once the list is filled again, and says so in the later output.
            Assert.Contains("Music library built after the audio manager filled in", Game.Run("wait 2.5"));
        }
    }
}
