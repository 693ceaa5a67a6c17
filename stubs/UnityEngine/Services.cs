// Stand-in for the Unity engine (not Unity's code): logging, saved settings, paths, web requests,
// asset bundles and audio clips, with only the members that this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace UnityEngine {
    public static class Debug {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("ERROR: " + message); }
    }

    public static class Application {
        public static string dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
        public static string persistentDataPath = Path.Combine(AppContext.BaseDirectory, "Persistent");

        public static void Quit() { Host.quitRequested = true; }

        // No renderer here: the screenshot is a blank 1x1 PNG.
        public static void CaptureScreenshot(string fileName) {
            // Written at once; Unity writes the screenshot only at the end of the frame.
            Directory.CreateDirectory(persistentDataPath);
            File.WriteAllBytes(Path.Combine(persistentDataPath, fileName), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg=="));
        }
    }

    /// <summary>Kept as JSON in persistentDataPath, so a later run reads what an earlier one set.</summary>
    public static class PlayerPrefs {
        private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        private static Dictionary<string, string> Load() {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        public static bool HasKey(string key) { return Load().ContainsKey(key); }

        public static string GetString(string key) {
            string value;
            return Load().TryGetValue(key, out value) ? value : "";
        }

        public static void SetString(string key, string value) {
            Dictionary<string, string> prefs = Load();
            prefs[key] = value;
            Directory.CreateDirectory(Application.persistentDataPath);
            // Written to disk on every set, whereas Unity keeps changes in memory until
            // PlayerPrefs.Save or quit.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }
    }

    /// <summary>A real HTTP GET; isDone turns true when the answer or the error is in.</summary>
    public class WWW {
        private static readonly HttpClient http = new HttpClient();
        public volatile bool isDone;
        public byte[] bytes;
        public string text;
        public string error;

        public WWW(string url) {
            http.GetByteArrayAsync(url).ContinueWith(t => {
                if (t.IsFaulted) error = t.Exception.GetBaseException().Message;
                else {
                    bytes = t.Result;
                    text = Encoding.UTF8.GetString(bytes);
                }
                isDone = true;
            });
        }
    }

    public class AssetBundle : Object {
        internal byte[] data;

        public static AssetBundle CreateFromMemoryImmediate(byte[] binary) {
            // Any bytes give a bundle here; Unity parses them and gives null when they are not a
            // bundle.
            return new AssetBundle { data = binary };
        }

        /// <summary>
        /// The argument is ignored; Unity with true also destroys the objects loaded from the
        /// bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { data = null; }
    }

    public class AudioClip : Object {
        private float[] samplesData;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels,
                frequency = frequency, samplesData = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples) {
            Array.Copy(data, 0, samplesData, offsetSamples * channels, Math.Min(data.Length, samplesData.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples) {
            Array.Copy(samplesData, offsetSamples * channels, data, 0, Math.Min(data.Length, samplesData.Length - offsetSamples * channels));
            return true;
        }
    }
}
