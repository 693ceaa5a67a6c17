using System.Collections;
using System.IO;
using LitJson;
using UnityEngine;

namespace LuaFramework {
    /// <summary>
    /// The start, added to a GameObject by the host: loads the settings, adds the managers and
    /// WXTools, preloads the shared bundles, then starts Lua and the network loops.
    /// </summary>
    public class GameManager : Manager {
        public static JsonData GameConfigData;
        private NetworkManager networkManager;
        private ResourceManager resourceManager;

        void Awake() {
            GameConfigData = JsonMapper.ToObject(File.ReadAllText(Util.DataPath + "GameConfig.json"));
            networkManager = gameObject.AddComponent<NetworkManager>();
            resourceManager = gameObject.AddComponent<ResourceManager>();
            gameObject.AddComponent<WXTools>();
        }

        // Waits one frame, so that WXTools.Start has fetched the activity before Lua calls it.
        IEnumerator Start() {
            yield return null;
            resourceManager.initialize(OnResourceInited);
        }

        void OnResourceInited() {
            LuaManager.Start();
            facade.RegisterCommand("DispatchMessage", DispatchMessage);
            LuaManager.DoFile(Util.DataPath + "Lua/Main.lua");
            networkManager.OnInit();
        }

        /// <summary>
        /// Hands a network event to Lua: Network.OnSocket(key, payload, socketId).
        /// </summary>
        static void DispatchMessage(object body) {
            Hashtable e = (Hashtable)body;
            Util.CallMethod("Network", "OnSocket", e["eventKey"], e["eventValue"], e["socketId"]);
        }
    }
}
