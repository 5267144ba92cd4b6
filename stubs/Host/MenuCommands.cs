// The start's commands for the mod menu's stand-in: the player's clicks on its rows. Kept apart
// from Program so that the start runs without the menu installed.
using System;
using System.Linq;
using PrisaDex.ModMenu;

namespace Host
{
    internal static class MenuCommands
    {
        /// <summary>False when the command is not one of the menu's.</summary>
        internal static bool Run(string command, string rest)
        {
            switch (command)
            {
                case "menu": Console.Write(ModMenuPlugin.Draw()); break;
                case "toggle": ModSetting row = Row(rest); Use(row.SetOn, "toggled")(!row.GetOn()); break;
                case "slide":
                    int last = rest.LastIndexOf(' ');
                    Use(Row(rest.Substring(0, last)).SetValue, "slid")(Program.Number(rest.Substring(last + 1)));
                    break;
                case "press": Use(Row(rest).Press, "pressed")(); break;
                case "stop": Use(Row(rest).Stop, "stopped")(); break;
                case "remove": Use(Row(rest).Remove, "removed")(); break;
                case "reset": Use(Module().CategoryReset, "reset")(rest); break;
                case "resetall": Use(Module().Reset, "reset")(); break;
                default: return false;
            }
            return true;
        }

        /// <summary>A row by its number in the drawn menu or by its id.</summary>
        private static ModSetting Row(string key)
        {
            int number;
            ModSetting[] rows = ModMenuApi.Rows().ToArray();
            ModSetting row = int.TryParse(key, out number) && number >= 1 && number <= rows.Length ? rows[number - 1] : rows.FirstOrDefault(setting => setting.Id == key);
            if (row == null) throw new ArgumentException("the menu has no row " + key);
            return row;
        }

        private static TrackModule Module()
        {
            return ModMenuApi.Modules.OfType<TrackModule>().FirstOrDefault() ?? new TrackModule();
        }

        private static T Use<T>(T control, string verb) where T : class
        {
            if (control == null) throw new InvalidOperationException("that cannot be " + verb + " here");
            return control;
        }
    }
}
