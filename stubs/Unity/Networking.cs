// Stand-in for Unity's web requests, as far as loading an audio file from disk: the request finds the file
// or fails; the clip is plain data (no decoding here).
using System;
using System.IO;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction { public bool isDone = true; }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool compressed, streamAudio;
        internal AudioClip clip;
        public static AudioClip GetContent(UnityWebRequest request) { return (request.downloadHandler as DownloadHandlerAudioClip)?.clip; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public DownloadHandler downloadHandler;
        public Result result = Result.InProgress;
        public string error;
        internal string uri = "";

        public AsyncOperation SendWebRequest()
        {
            string path = new Uri(uri).LocalPath;
            if (File.Exists(path))
            {
                result = Result.Success;
                // The clip here has only the file's name; Unity decodes the audio, so its length
                // and samples stay zero in this stub.
                if (downloadHandler is DownloadHandlerAudioClip audio) audio.clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
            }
            else
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            return new AsyncOperation();
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) { return new UnityWebRequest { uri = uri, downloadHandler = new DownloadHandlerAudioClip() }; }
    }
}
