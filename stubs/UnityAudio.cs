// Stand-in for Unity's audio and its clip loading (UnityEngine, UnityEngine.Networking). There is no
// sound device here, so an AudioSource prints what it plays; a clip is read from its file:// address
// and decoded with NVorbis, so its length is the file's own.
using System;
using NVorbis;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Linear = 1
    }

    public enum AudioType
    {
        OGGVORBIS = 14
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume;
        public float spatialBlend;
        public float minDistance;
        public float maxDistance;
        public AudioRolloffMode rolloffMode;

        public void Play()
        {
            Console.WriteLine($"{gameObject.name} plays {clip.name}");
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which halts playback.
        /// </summary>
        public void Stop()
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            Console.WriteLine($"{gameObject.name} plays {clip.name}");
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public enum Result
        {
            Success,
            DataProcessingError
        }

        internal string url;
        internal AudioClip clip;
        public bool isDone;
        public Result result;
        public string error;

        /// <summary>
        /// Runs to completion and sets isDone before returning, whereas in Unity this starts an
        /// asynchronous operation that finishes on later frames.
        /// </summary>
        public void SendWebRequest()
        {
            try
            {
                using (VorbisReader reader = new VorbisReader(new Uri(url).LocalPath))
                {
                    clip = new AudioClip { length = (float)reader.TotalTime.TotalSeconds };
                }
                result = Result.Success;
            }
            catch (Exception exception)
            {
                result = Result.DataProcessingError;
                error = exception.Message;
            }
            isDone = true;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest { url = uri };
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return www.clip;
        }
    }
}
