// The start: plays the host's part for the plugins. It lays out a game folder, loads its plugins
// with the loader's stand-in, runs frames, creates the game's audio manager a moment later, as the
// game's first scene does, and then takes typed commands from standard input, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Tableflip;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        private static bool menuInstalled;
        private static LevelGenerator floor;
        private static string[] onScreen = new string[0];

        public static void Main(string[] args)
        {
            Start(args.FirstOrDefault(arg => !arg.StartsWith("--")) ?? "game", !args.Contains("--without-menu"));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") Run(line);
        }

        /// <summary>Installs the plugins into the game folder (the menu only when asked) and starts the game.</summary>
        public static void Start(string gameFolder, bool withMenu)
        {
            string plugins = Path.Combine(gameFolder, "BepInEx", "plugins");
            string ours = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
            foreach (string file in Directory.GetFiles(ours, "*.dll", SearchOption.AllDirectories))
            {
                string target = Path.Combine(plugins, file.Substring(ours.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            menuInstalled = withMenu;
            if (!withMenu) File.Delete(Path.Combine(plugins, "ModMenu.dll"));
            Directory.CreateDirectory(Path.Combine(gameFolder, "BepInEx", "config"));

            Chainloader.Start(gameFolder);
            Wait(0.5f);
            new GameObject("AudioManager").AddComponent<AudioManager>();
            Wait(1f);
        }

        /// <summary>Runs one typed command; what it shows is written to the console.</summary>
        public static void Run(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    case "wait": Wait(Number(words[1])); break;
                    case "title": new GameObject("Title screen").AddComponent<MainMenuUI>().Start(); break;
                    case "play": AudioManager.Instance.PlayMusic(Slot(words[1]), words.Length < 3 || words[2] != "keep"); break;
                    case "dungeon":
                        if (floor == null) floor = new GameObject("Dungeon floor").AddComponent<LevelGenerator>();
                        floor.PlayDungeonMusic();
                        break;
                    case "stop" when words.Length == 1: AudioManager.Instance.StopMusic(); break;
                    case "volume": SaveData.SettingsSave.musicVolume = Number(words[1]); break;
                    case "config": Configure(words[1], words[2]); break;
                    case "status": Status(); break;
                    default:
                        if (!menuInstalled || !MenuCommands.Run(words[0], rest)) Console.WriteLine("Unknown command: " + line.Trim());
                        break;
                }
            }
            catch (Exception error)
            {
                Console.WriteLine("Could not do that: " + error.Message);
            }
        }

        /// <summary>Runs frames for the given seconds, telling when a label appears on screen and when it goes.</summary>
        private static void Wait(float seconds)
        {
            for (float run = 0f; run < seconds - 0.0001f; run += EngineLoop.FrameSeconds)
            {
                EngineLoop.Frame();
                string[] drawn = GUI.Drawn;
                foreach (string label in drawn.Except(onScreen)) Console.WriteLine("[screen] shows: " + label);
                foreach (string label in onScreen.Except(drawn)) Console.WriteLine("[screen] gone: " + label);
                onScreen = drawn;
            }
        }

        /// <summary>Sets a plugin's setting from its text, as a configuration screen would.</summary>
        private static void Configure(string key, string value)
        {
            ConfigEntryBase entry = Chainloader.Plugins.SelectMany(plugin => plugin.Config.Entries)
                .FirstOrDefault(setting => string.Equals(setting.Key, key, StringComparison.OrdinalIgnoreCase));
            if (entry == null) { Console.WriteLine("No plugin has a setting named " + key + "."); return; }
            entry.SetSerializedValue(value);
            Console.WriteLine(entry.Section + "." + entry.Key + " = " + entry.GetSerializedValue());
        }

        private static void Status()
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "time {0:0.00}s, saved music volume {1:0.00}", Time.unscaledTime, SaveData.SettingsSave.musicVolume));
            AudioSource[] playing = UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(source => source.isPlaying).ToArray();
            if (playing.Length == 0) Console.WriteLine("  nothing plays");
            foreach (AudioSource source in playing)
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0}: {1}  volume {2:0.00}  time {3:0.0}/{4:0.0}s{5}{6}",
                    source.name, source.clip.name, source.volume, source.time, source.clip.length, source.loop ? "  loop" : "",
                    source.outputAudioMixerGroup == null ? "" : "  -> " + source.outputAudioMixerGroup.name));
            foreach (string label in onScreen) Console.WriteLine("  on screen: " + label);
        }

        private static AudioData.AudioClipName Slot(string name)
        {
            return (AudioData.AudioClipName)Enum.Parse(typeof(AudioData.AudioClipName), name, true);
        }

        internal static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
