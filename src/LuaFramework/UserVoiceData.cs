using UnityEngine;

namespace LuaFramework {
    /// <summary>
    /// A voice message: who spoke, and the clip.
    /// </summary>
    public class UserVoiceData {
        public string userId;
        public AudioClip ac;
    }
}
