/*
 * Plain data record holding a value, names, clips, a loop flag and a volume.
 */
using BepInEx.Logging;
using UnityEngine;

namespace FateMusicPlayer
{
    internal sealed class BucketInfo
    {
        public int Value;
        public string Name;
        public AudioClip[] Clips;
        public bool Loop;
        public float Volume;
        public string EditorName;
    }
}
