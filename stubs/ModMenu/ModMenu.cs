// Stand-in for the optional mod menu: mods register modules of rows (toggles, actions, sliders,
// notes and, in the current module type, one-row songs), and the menu draws them under their
// categories. Its OlderApi setting serves the older module type, without RegisterTrack.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;

namespace PrisaDex.ModMenu
{
    [BepInPlugin("examplemods.modmenu", "Mod Menu", "0.4.0")]
    public sealed class ModMenuPlugin : BaseUnityPlugin
    {
        private static ModMenuPlugin instance;
        internal static ConfigEntry<bool> OlderApi;

        private void Awake()
        {
            instance = this;
            OlderApi = Config.Bind("General", "OlderApi", false, "Serve the older module type (no RegisterTrack) to the mods that register.");
        }

        public static void RequestRefresh()
        {
            if (instance != null) instance.Logger.LogInfo("Menu redrawn: " + ModMenuApi.Rows().Count() + " row(s).");
        }

        /// <summary>The menu as drawn: each module's rows under their categories, numbered, with their state.</summary>
        public static string Draw()
        {
            StringBuilder output = new StringBuilder();
            int number = 0;
            foreach (ModMenuModule module in ModMenuApi.Modules)
            {
                output.Append("== ").Append(module.Name).Append(" ==\n");
                string category = null;
                foreach (ModSetting row in ModMenuApi.InDrawingOrder(module))
                {
                    if (row.Category != category) output.Append('[').Append(category = row.Category).Append("]\n");
                    output.Append(string.Format("{0,4} {1}  {2}{3}\n", ++number, row.Id, row.Label, row.State()));
                }
            }
            return output.ToString();
        }
    }

    public static class ModMenuApi
    {
        public static readonly List<ModMenuModule> Modules = new List<ModMenuModule>();

        public static string ApiVersion { get { return ModMenuPlugin.OlderApi.Value ? "0.3.0" : "0.4.0"; } }

        public static ModMenuModule RegisterModule(string id, string name)
        {
            ModMenuModule module = ModMenuPlugin.OlderApi.Value ? new ModMenuModule() : new TrackModule();
            module.Name = name;
            Modules.Add(module);
            return module;
        }

        /// <summary>Every row of every module, in drawing order.</summary>
        public static IEnumerable<ModSetting> Rows()
        {
            return Modules.SelectMany(InDrawingOrder);
        }

        /// <summary>A module's rows under their categories, each category where its first row stands.</summary>
        internal static IEnumerable<ModSetting> InDrawingOrder(ModMenuModule module)
        {
            return module.Settings.GroupBy(row => row.Category).SelectMany(category => category);
        }
    }

    /// <summary>One row of the menu. Which delegates are set depends on the kind of row.</summary>
    public sealed class ModSetting
    {
        public ModSetting(string id, string label, string category)
        {
            Id = id;
            Label = label;
            Category = category;
        }

        public string Id { get; private set; }
        public string Label;
        public string Category;
        public bool Removed;
        public Func<bool> GetOn;
        public Action<bool> SetOn;
        public Func<float> GetValue;
        public Action<float> SetValue;
        public float Min, Max, Step;
        public Action Press;
        public Action Stop;
        public Func<bool> IsPlaying;
        public Action Remove;

        internal string State()
        {
            string state = "";
            if (GetOn != null) state += GetOn() ? "  [on]" : "  [off]";
            if (GetValue != null) state += "  " + GetValue().ToString("0.0") + " (" + Min + ".." + Max + ")";
            if (IsPlaying != null && IsPlaying()) state += "  playing";
            if (Remove != null) state += "  (removable)";
            return state;
        }
    }

    /// <summary>The older module type: toggles, actions, sliders and notes.</summary>
    public class ModMenuModule : IDisposable
    {
        public string Name;
        public List<ModSetting> Settings = new List<ModSetting>();

        public void RegisterToggle(string id, string label, Func<bool> get, Action<bool> set, string category)
        {
            Settings.Add(new ModSetting(id, label, category) { GetOn = get, SetOn = set });
        }

        public void RegisterAction(string id, string label, Action action, string category)
        {
            Settings.Add(new ModSetting(id, label, category) { Press = action });
        }

        public void RegisterSlider(string id, string label, Func<float> get, Action<float> set, float min, float max, float step,
            string category, Func<float, string> format, float labelWidth)
        {
            Settings.Add(new ModSetting(id, label, category) { GetValue = get, SetValue = set, Min = min, Max = max, Step = step });
        }

        public void RegisterNote(string id, string text, string category)
        {
            Settings.Add(new ModSetting(id, text, category));
        }

        /// <summary>Takes the module's rows out of the menu.</summary>
        public void Dispose()
        {
            foreach (ModSetting row in Settings) row.Removed = true;
            Settings.Clear();
            ModMenuApi.Modules.Remove(this);
        }
    }

    /// <summary>The current module type: one row per song, wide actions and reset callbacks.</summary>
    public sealed class TrackModule : ModMenuModule
    {
        public Action<string> CategoryReset;
        public Action Reset;

        public void RegisterTrack(string id, string title, Func<bool> getEnabled, Action<bool> setEnabled, Action preview, Action stop,
            Func<bool> isPlaying, object reservedA, object reservedB, Func<float> getLoop, Action<float> setLoop, float min, float max,
            float step, string category)
        {
            Settings.Add(new ModSetting(id, title, category)
            {
                GetOn = getEnabled, SetOn = setEnabled, Press = preview, Stop = stop, IsPlaying = isPlaying,
                GetValue = getLoop, SetValue = setLoop, Min = min, Max = max, Step = step
            });
        }

        public void RegisterWideAction(string id, string label, Action action, string category)
        {
            RegisterAction(id, label, action, category);
        }

        public void RegisterTrackRemoveAction(string rowId, Action remove)
        {
            ModSetting row = Settings.FirstOrDefault(setting => setting.Id == rowId);
            if (row != null) row.Remove = remove;
        }

        public void SetCategoryResetCallback(Action<string> reset)
        {
            CategoryReset = reset;
        }

        public void SetResetCallback(Action reset)
        {
            Reset = reset;
        }
    }
}
