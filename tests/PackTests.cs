/*
 * Tests song packs, which are folders under Game.Packs whose pack.json lists songs by title,
 * bucket and file. Pressing packs.rescan registers listed songs whose file exists and logs the
 * ones that are missing. It also drops stored settings that belong to packs whose folder is gone.
 * Pack writes such a folder and is also used by the menu tests.
 */
using System.IO;
using System.Linq;
using PrisaDex.ModMenu;
using Xunit;

namespace FateMusicPlayer.Tests
{
    public class PackTests
    {
        [Fact]
        public void PackCopiedInAppearsOnRescanAndPlaysInItsSlot()
        {
            // lost.wav is listed but never written, so the rescan should report it missing.
            string pack = Pack("boss-pack", "{\"title\":\"Boss Theme\",\"bucket\":\"Music_Boss\",\"file\":\"boss.wav\"},"
                + "{\"title\":\"Lost\",\"bucket\":\"Music_Boss\",\"file\":\"lost.wav\"}");
            Game.Wav(Path.Combine(pack, "boss.wav"), 30f);
            try
            {
                string output = Game.Run("press packs.rescan", "wait 0.5");
                Assert.Contains("Pack boss-pack is missing lost.wav", output);
                Assert.Contains("Pack boss-pack: 1 song(s)", output);
                // The surviving song shows up under its title in the category that matches its
                // bucket.
                Assert.Contains(ModMenuApi.Rows(), row => row.Label == "Boss Theme" && row.Category == "Boss Music");
                Game.Run("stop", "play Music_Boss", "wait 0.2");
                Assert.NotNull(Game.Playing("boss"));
            }
            finally
            {
                Directory.Delete(pack, true);
                // Stops the music before the pack is rescanned away.
                Game.Run("stop", "press packs.rescan", "wait 0.5");
            }
        }

        [Fact]
        public void SettingsOfAPackThatIsGoneAreDropped()
        {
            string pack = Pack("gone-pack", "{\"title\":\"Gone\",\"bucket\":\"Music_Town\",\"file\":\"gone.wav\"}");
            Game.Wav(Path.Combine(pack, "gone.wav"), 10f);
            // Toggling the pack song creates a stored setting for it.
            Game.Run("press packs.rescan", "wait 0.5", "toggle song.pack:gone-pack:gone.wav");
            Assert.Contains("pack:gone-pack:gone.wav", Game.Library);

            Directory.Delete(pack, true);
            // A rescan after the folder is deleted removes that one setting and reports it.
            Assert.Contains("Removed 1 setting(s) belonging to uninstalled packs.", Game.Run("press packs.rescan", "wait 0.5"));
            Assert.DoesNotContain("pack:gone-pack", Game.Library);
            Assert.DoesNotContain(ModMenuApi.Rows(), row => row.Id.Contains("gone-pack"));
        }

        internal static string Pack(string id, string songs)
        {
            string folder = Path.Combine(Game.Packs, id);
            Directory.CreateDirectory(folder);
            // The id is used as the pack's name too. songs is placed into the array as given, so
            // callers pass JSON objects separated by commas.
            File.WriteAllText(Path.Combine(folder, "pack.json"), "{\"id\":\"" + id + "\",\"name\":\"" + id + "\",\"songs\":[" + songs + "]}");
            return folder;
        }
    }
}
