/*
 * Data shapes for the plugin's JSON files and its in-memory song rows. The DataContract classes
 * are what DataContractJsonSerializer reads and writes: LibraryFile is library.json with its song
 * settings and imported songs, and PackFile and PackSong describe a pack's pack.json. Song is the
 * merged row Library builds from game clips, imports and packs, with saved settings applied over
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using BepInEx.Logging;
using UnityEngine;

namespace FateMusicPlayer
{
    /// <summary>Saved user settings for one song.</summary>
    [DataContract]
    public sealed class SongSetting
    {
        [DataMember(Name = "id")]    public string Id;
        [DataMember(Name = "enabled")] public bool Enabled;
        [DataMember(Name = "selected")] public bool Selected;
        /// <summary>
        /// Null means no trimmed loop. The library writes null for values at or below 0.01 and
        /// clamps the values it reads to 0..10.
        /// </summary>
        [DataMember(Name = "loopSeconds")] public float? LoopSeconds;
    }

    /// <summary>One song the user added from a file on disk.</summary>
    [DataContract]
    public sealed class UserSong
    {
        [DataMember(Name = "id")]    public string Id;
        [DataMember(Name = "title")] public string Title;
        /// <summary>
        /// Either a slot number as text or a bucket name. The library resolves it against the
        /// game's list when building the row.
        /// </summary>
        [DataMember(Name = "bucket")] public string Bucket;
        [DataMember(Name = "file")]  public string File;
        /// <summary>
        /// Null is read as true. A null Volume is read as 1, and a set value is clamped to 0..1.
        /// </summary>
        [DataMember(Name = "loop")]  public bool? Loop;
        [DataMember(Name = "volume")] public float? Volume;
        [DataMember(Name = "loopSeconds")] public float? LoopSeconds;
    }

    [DataContract]
    public sealed class LibraryFile
    {
        [DataMember(Name = "version")]  public int Version = 1;
        [DataMember(Name = "settings")] public List<SongSetting> Settings = new List<SongSetting>();
        /// <summary>
        /// Stored under the key userSongs, not songs.
        /// </summary>
        [DataMember(Name = "userSongs")] public List<UserSong> Songs = new List<UserSong>();
    }

    [DataContract]
    public sealed class PackFile
    {
        /// <summary>
        /// Sanitized before use. When empty, the pack's folder name is used as the id.
        /// </summary>
        [DataMember(Name = "id")]      public string Id;
        [DataMember(Name = "name")]    public string Name;
        [DataMember(Name = "author")]  public string Author;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "songs")]   public List<PackSong> Songs;
    }

    [DataContract]
    public sealed class PackSong
    {
        [DataMember(Name = "title")]    public string Title;
        [DataMember(Name = "category")] public string Category;
        [DataMember(Name = "bucket")]   public string Bucket;
        /// <summary>
        /// Relative to the pack's folder. An entry whose file is missing is skipped with a warning.
        /// </summary>
        [DataMember(Name = "file")]     public string File;
        [DataMember(Name = "loop")]     public bool? Loop;
        [DataMember(Name = "volume")]   public float? Volume;
        [DataMember(Name = "loopSeconds")] public float? LoopSeconds;
    }

    /// <summary>
    /// One song, game or user, in the form the plugin works with.
    /// </summary>
    internal sealed class Song
    {
        public string Id;
        public string Title;
        public string Category;
        public string BucketName;
        /// <summary>
        /// -1 when the bucket text resolves to nothing.
        /// </summary>
        public int BucketValue;
        public string PackId;

        /// <summary>User songs only: the file the song is read from.</summary>
        public string FilePath;
        /// <summary>Game songs only: the game's own clip.</summary>
        public AudioClip GameClip;

        /// <summary>
        /// Also true for placeholder slot rows, which have neither a clip nor a file.
        /// </summary>
        public bool IsCustom { get { return GameClip == null; } }

        public bool Loop = true;
        public float Volume = 1f;
        public bool  Enabled = true;
        public float LoopSeconds;
        public bool  Selected;
    }
}
