using LuaInterface;

namespace LuaFramework {
    /// <summary>
    /// Holds the one Lua state, with the WXTools binding, and calls its functions by dotted name.
    /// </summary>
    public static class LuaManager {
        private static LuaState lua;

        public static void Start() {
            lua = new LuaState();
            LuaFramework_WXToolsWrap.Register(lua);
        }

        public static void DoFile(string fileName) {
            lua.DoFile(fileName);
        }

        /// <summary>
        /// Null when Lua has no function of that name.
        /// </summary>
        public static object[] CallFunction(string funcName, params object[] args) {
            LuaFunction func = lua.GetFunction(funcName);
            if (func == null) {
                Util.LogError("no Lua function " + funcName);
                return null;
            }
            return func.Call(args);
        }
    }
}
