// Stand-in for Unity's web requests, for the one use the plugin makes of them: loading an audio
// file from a file URI. WAV files are read for their length; other types are refused.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public AudioClip audioClip { get; internal set; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType);
        }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        private readonly string uri;
        private readonly AudioType audioType;

        internal UnityWebRequest(string uri, AudioType audioType)
        {
            this.uri = uri;
            this.audioType = audioType;
            downloadHandler = new DownloadHandlerAudioClip();
        }

        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; private set; }

        /// <summary>Reads the file; the operation is done once it has been read.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new Uri(uri).LocalPath;
                if (audioType != AudioType.WAV) error = "this stand-in decodes WAV only, not " + audioType;
                else ((DownloadHandlerAudioClip)downloadHandler).audioClip = ReadWav(path);
            }
            catch (Exception failure)
            {
                error = failure.Message;
            }
            // The file is read during this call, so the operation comes back already done; Unity's
            // request finishes on later frames and reports isDone as false until then.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
            downloadHandler = null;
        }

        /// <summary>A silent clip as long as the WAV file's data chunk, by its header's byte rate.</summary>
        private static AudioClip ReadWav(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Tag(reader) != "RIFF") throw new InvalidDataException("not a WAV file");
                reader.ReadInt32();
                if (Tag(reader) != "WAVE") throw new InvalidDataException("not a WAV file");
                int channels = 0, frequency = 0, bytesPerSample = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string chunk = Tag(reader);
                    int size = reader.ReadInt32();
                    if (chunk == "fmt ")
                    {
                        reader.ReadInt16();
                        channels = reader.ReadInt16();
                        frequency = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bytesPerSample = reader.ReadInt16() / 8;
                        reader.BaseStream.Seek(size - 16, SeekOrigin.Current);
                    }
                    else if (chunk == "data" && channels > 0 && frequency > 0 && bytesPerSample > 0)
                    {
                        return AudioClip.Create(Path.GetFileNameWithoutExtension(path), size / (channels * bytesPerSample), channels, frequency, false);
                    }
                    else reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                }
                throw new InvalidDataException("the WAV file has no audio data");
            }
        }

        private static string Tag(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }
}
