// Stand-in for Unity's Mathf and Random.
namespace UnityEngine
{
    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Round(float value) { return (float)System.Math.Round(value); }
    }

    public static class Random
    {
        /// <summary>
        /// Unlike Unity's Random, this generator cannot be seeded, since the stub has no InitState.
        /// </summary>
        private static readonly System.Random generator = new System.Random();

        /// <summary>An int from min up to, not including, max.</summary>
        public static int Range(int min, int max)
        {
            return max <= min ? min : generator.Next(min, max);
        }
    }
}
