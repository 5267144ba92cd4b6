using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FateMusicPlayer.Tests
{
    /// <summary>
    /// The game, started once for the whole run by the start program from a folder laid out as a
    /// game's, with the player's songs in library.json: an intro song beside the game's title
    /// theme, a pinned song with a loop timer in the dungeon, a song in the fate-choice slot whose
    /// game track is off, and a song that is off in the emptied boss slot.
    /// </summary>
    internal static class Game
    {
        private static readonly StringBuilder log = new StringBuilder();

        internal static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");
        internal static readonly string Packs = Path.Combine(Folder, "BepInEx", "plugins", "FateMusicPlayer", "packs");
        internal static readonly string LibraryPath = Path.Combine(Folder, "BepInEx", "config", "library.json");

        static Game()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Path.GetDirectoryName(LibraryPath));
            File.WriteAllText(LibraryPath, "{\"version\":1,\"settings\":["
                + "{\"id\":\"user:pinned\",\"enabled\":true,\"selected\":true,\"loopSeconds\":2},"
                + "{\"id\":\"game:3:0:04_Crossroads\",\"enabled\":false,\"selected\":false},"
                + "{\"id\":\"user:spare\",\"enabled\":false,\"selected\":false}],\"userSongs\":["
                + Song("intro", "Music_Intro", 40f) + "," + Song("pinned", "DungeonMusic", 50f) + ","
                + Song("fate", "Music_FateChoice", 30f) + "," + Song("spare", "Music_Boss", 20f) + "]}");
            Console.SetOut(TextWriter.Synchronized(new StringWriter(log)));
            Program.Start(Folder, true);
        }

        internal static string Log { get { lock (log) return log.ToString(); } }

        internal static string Library { get { return File.ReadAllText(LibraryPath); } }

        /// <summary>Runs typed commands and returns what they wrote.</summary>
        internal static string Run(params string[] commands)
        {
            int from = Log.Length;
            foreach (string command in commands) Program.Run(command);
            return Log.Substring(from);
        }

        /// <summary>The playing source of the clip with this name, or null.</summary>
        internal static AudioSource Playing(string clip)
        {
            return UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(source => source.isPlaying && source.clip.name == clip);
        }

        internal static string[] PlayingClips()
        {
            return UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(source => source.isPlaying).Select(source => source.clip.name).ToArray();
        }

        /// <summary>A silent WAV file of the given length: 8-bit mono at 1000 samples a second.</summary>
        internal static string Wav(string path, float seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int size = (int)(seconds * 1000);
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + size);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(1000);
                writer.Write(1000);
                writer.Write((short)1);
                writer.Write((short)8);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(size);
                writer.Write(new byte[size]);
            }
            return path;
        }

        /// <summary>Starts the program in a process of its own on another game folder, types the commands and returns what it printed.</summary>
        internal static string Start(string folder, string arguments, params string[] commands)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe") + "\" \"" + folder + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                foreach (string command in commands) process.StandardInput.WriteLine(command);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }

        private static string Song(string id, string slot, float seconds)
        {
            string file = Wav(Path.Combine(Folder, "music", id + ".wav"), seconds);
            return "{\"id\":\"user:" + id + "\",\"title\":\"" + id + " song\",\"bucket\":\"" + slot + "\",\"file\":\"" + file + "\"}";
        }
    }
}
