// Stand-in for the game's audio: its music list, its audio manager, the save data that holds the
// music volume, and the dungeon floor and title screen, which start music of their own. The slot
// names, clip names and lengths are made up; every clip is silent.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public sealed class AudioData
{
    public enum AudioClipName
    {
        Music_Intro,
        Music_Town,
        DungeonMusic,
        Music_FateChoice,
        Music_Boss,
        Sfx_Hit,
        Sfx_Door
    }

    public AudioClipName mAudioClipName;
    public AudioClip[] mAudioClip;
    public bool mLoop;
    public float mVolume;
    public string editorName;
}

namespace Tableflip
{
    public sealed class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        public AudioData[] mAudioDataMusicList;
        public AudioSource[] audioSourceMusicChannels;
        public AudioData.AudioClipName currentMusicData;
        /// <summary>Nothing has asked for music yet, so Update has nothing to start again.</summary>
        public bool hasStoppedByScript = true;
        public AudioMixer masterMixer;

        private void Awake()
        {
            Instance = this;
            masterMixer = new AudioMixer("Master", "Master", "Music", "Effects");
            mAudioDataMusicList = new[]
            {
                Data(AudioData.AudioClipName.Music_Intro, "Intro Music", true, 0.8f, Clip("01_Title_Theme", 95f)),
                Data(AudioData.AudioClipName.Music_Town, "Town Music", true, 0.7f, Clip("02_Village_Square", 120f), Clip("02_Village_Night", 110f)),
                Data(AudioData.AudioClipName.DungeonMusic, "Dungeon Music", true, 0.7f, Clip("03_Deep_Halls", 150f)),
                Data(AudioData.AudioClipName.Music_FateChoice, "Fate Choice Music", false, 0.9f, Clip("04_Crossroads", 60f)),
                // The boss slot has lost its clip but keeps its name.
                Data(AudioData.AudioClipName.Music_Boss, "Boss Music", true, 0.9f),
                Data(AudioData.AudioClipName.Sfx_Hit, "Sword hit", false, 1f, Clip("sword_hit", 0.5f)),
                Data(AudioData.AudioClipName.Sfx_Door, "Door", false, 1f, Clip("door_open", 1.2f))
            };
            audioSourceMusicChannels = new[] { Channel("Music channel 1"), Channel("Music channel 2") };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayMusic(AudioData.AudioClipName clipName, bool stopOthers)
        {
            Play(clipName, stopOthers);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForcePlayMusic(AudioData.AudioClipName clipName, bool stopOthers)
        {
            Play(clipName, stopOthers);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopMusic()
        {
            Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceStopMusic()
        {
            Stop();
        }

        public AudioSource GetFreeMusicAudioSource()
        {
            return audioSourceMusicChannels.FirstOrDefault(channel => !channel.isPlaying) ?? audioSourceMusicChannels[0];
        }

        /// <summary>Starts the current music again once it has ended, unless a script stopped it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (hasStoppedByScript || audioSourceMusicChannels.Any(channel => channel.isPlaying)) return;
            PlayMusic(currentMusicData, true);
        }

        private void Play(AudioData.AudioClipName clipName, bool stopOthers)
        {
            AudioData data = mAudioDataMusicList.FirstOrDefault(entry => entry.mAudioClipName == clipName);
            AudioClip[] clips = data == null ? new AudioClip[0] : data.mAudioClip.Where(clip => clip != null).ToArray();
            if (clips.Length == 0) return;

            AudioSource source = GetFreeMusicAudioSource();
            if (stopOthers)
                foreach (AudioSource channel in audioSourceMusicChannels)
                    if (channel != source) channel.Stop();
            source.clip = clips[Random.Range(0, clips.Length)];
            source.loop = data.mLoop;
            source.volume = data.mVolume;
            source.time = 0f;
            source.Play();
            currentMusicData = clipName;
            hasStoppedByScript = false;
        }

        private void Stop()
        {
            foreach (AudioSource channel in audioSourceMusicChannels) channel.Stop();
            hasStoppedByScript = true;
        }

        private AudioSource Channel(string name)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(transform, false);
            AudioSource source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.outputAudioMixerGroup = masterMixer.FindMatchingGroups("Music")[0];
            return source;
        }

        private static AudioData Data(AudioData.AudioClipName clipName, string editorName, bool loop, float volume, params AudioClip[] clips)
        {
            return new AudioData { mAudioClipName = clipName, editorName = editorName, mLoop = loop, mVolume = volume, mAudioClip = clips };
        }

        private static AudioClip Clip(string name, float seconds)
        {
            return AudioClip.Create(name, (int)(seconds * 44100), 2, 44100, false);
        }
    }

    public sealed class SaveData
    {
        public static SaveData SettingsSave { get; private set; } = new SaveData();

        public float musicVolume = 1f;
    }

    /// <summary>Builds a dungeon floor, which plays the DungeonMusic slot on a source of its own.</summary>
    public sealed class LevelGenerator : MonoBehaviour
    {
        public AudioSource audioSource;

        private void Awake()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayDungeonMusic()
        {
            AudioData data = AudioManager.Instance.mAudioDataMusicList.First(entry => entry.mAudioClipName == AudioData.AudioClipName.DungeonMusic);
            audioSource.clip = data.mAudioClip[0];
            audioSource.loop = data.mLoop;
            audioSource.volume = data.mVolume;
            audioSource.Play();
        }
    }

    /// <summary>The title screen, which starts the intro slot when it opens.</summary>
    public sealed class MainMenuUI : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            AudioManager.Instance.PlayMusic(AudioData.AudioClipName.Music_Intro, true);
        }
    }
}
