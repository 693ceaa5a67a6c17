using UnityEngine;

namespace LuaFramework {
    public static class Util {
        /// <summary>
        /// The folder of the game's data, ending with "/".
        /// </summary>
        public static string DataPath {
            get { return Application.dataPath + "/"; }
        }

        public static void Log(string str) {
            Debug.Log(str);
        }

        public static void LogError(string str) {
            Debug.LogError(str);
        }

        /// <summary>
        /// Calls the Lua function module.func and returns its results.
        /// </summary>
        public static object[] CallMethod(string module, string func, params object[] args) {
            return LuaManager.CallFunction(module + "." + func, args);
        }
    }
}
