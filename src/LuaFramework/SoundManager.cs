using System;
using UnityEngine;

namespace LuaFramework {
    public class SoundManager {
        /// <summary>
        /// A recorded clip as a voice message carries it.
        /// </summary>
        public class AudioClipData {
            public int recordChannels;
            public int recordSamples;
            public int recordFrequency;
            public byte[] recordData;
        }

        /// <summary>
        /// Builds a clip from recorded data: 32-bit float samples, channels interleaved.
        /// </summary>
        public static AudioClip CreateClipByData(AudioClipData data) {
            float[] samples = new float[data.recordData.Length / 4];
            Buffer.BlockCopy(data.recordData, 0, samples, 0, samples.Length * 4);
            AudioClip clip = AudioClip.Create("voice", data.recordSamples, data.recordChannels, data.recordFrequency, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
