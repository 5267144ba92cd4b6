// Stand-in for Unity's immediate-mode GUI: a label drawn during OnGUI is recorded as drawn in
// that frame, so the start program can show what is on screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class GUI
    {
        internal static readonly List<string> Labels = new List<string>();

        /// <summary>The labels drawn in the last frame.</summary>
        public static string[] Drawn { get { return Labels.ToArray(); } }

        public static void Label(Rect position, string text)
        {
            Labels.Add(text);
        }
    }
}
