// Stand-in for ToLua's runtime (not ToLua's code): the members this project calls, handing on to
// KeraLua (Lua 5.4). A C# function never raises a Lua error itself, since a longjmp through C#
// frames hangs this runtime: it returns a marker and the message, and a Lua wrapper calls error().
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using KeraLua;

namespace LuaInterface {
    public delegate int LuaCSFunction(IntPtr L);

    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }

    public class LuaException : Exception {
        public LuaException(string message) : base(message) { }
    }

    /// <summary>Bytes from Lua.</summary>
    public struct LuaByteBuffer {
        public byte[] buffer;

        public LuaByteBuffer(byte[] buffer) { this.buffer = buffer; }
    }

    public class LuaState {
        // Sets up print, the error marker, the wrapper that raises a marked return, and the
        // function that makes a registered class reachable by its full name.
        private const string Boot = @"
local reg, ERR, pack, unpack = debug.getregistry(), {}, table.pack, table.unpack
reg.tolua_error = ERR
reg['System.Object'] = { __cs = true }
print = function(...)
    local t = pack(...)
    for i = 1, t.n do t[i] = tostring(t[i]) end
    reg.tolua_log(table.concat(t, '\t'))
end
reg.tolua_wrap = function(f)
    return function(...)
        local r = pack(f(...))
        if r[1] == ERR then error(r[2], 2) end
        return unpack(r, 1, r.n)
    end
end
reg.tolua_class = function(name, t, getters, setters)
    t.__cs = true
    t.__index = function(o, k)
        local get = getters[k]
        if get then return get(o) end
        return rawget(t, k)
    end
    setmetatable(t, {
        __index = function(_, k)
            local get = getters[k]
            if get then return get() end
        end,
        __newindex = function(_, k, v)
            local set = setters[k]
            if not set then error('field ' .. k .. ' of ' .. name .. ' cannot be set', 2) end
            set(v)
        end })
    local scope = _G
    for part in name:gmatch('([^.]+)%.') do
        scope[part] = scope[part] or {}
        scope = scope[part]
    end
    scope[name:match('[^.]+$')] = t
    reg[name] = t
end";
        // Lua keeps only native pointers to these delegates, so they are kept alive here.
        private static readonly List<KeraLua.LuaFunction> alive = new List<KeraLua.LuaFunction>();
        private readonly Lua L;

        public LuaState() {
            L = new Lua();
            L.Encoding = Encoding.UTF8;
            L.PushCFunction(Keep(p => {
                UnityEngine.Debug.Log(Get(p).ToString(1, false));
                return 0;
            }));
            L.SetField((int)LuaRegistry.Index, "tolua_log");
            DoString(Boot);
        }

        private static KeraLua.LuaFunction Keep(KeraLua.LuaFunction f) {
            alive.Add(f);
            return f;
        }

        internal static Lua Get(IntPtr L) {
            Lua lua = Lua.FromIntPtr(L);
            lua.Encoding = Encoding.UTF8;
            return lua;
        }

        public void DoFile(string fileName) { Check(L.DoFile(fileName)); }

        private void DoString(string chunk) { Check(L.DoString(chunk)); }

        private void Check(bool failed) {
            string error = failed ? L.ToString(-1, false) : null;
            L.SetTop(0);
            if (failed) throw new LuaException(error);
        }

        /// <summary>The function at a dotted name such as "Network.OnSocket", or null.</summary>
        public LuaFunction GetFunction(string name) {
            L.PushGlobalTable();
            foreach (string key in name.Split('.')) {
                if (L.Type(-1) == LuaType.Table) {
                    L.PushString(key);
                    L.RawGet(-2);
                }
                else L.PushNil();
                L.Remove(-2);
            }
            if (L.Type(-1) == LuaType.Function) return new LuaFunction(L, L.Ref(LuaRegistry.Index));
            L.Pop(1);
            return null;
        }

        // The class's functions, getters and setters are gathered in three tables on the stack.
        public void BeginClass(Type t, Type baseType) {
            // baseType is ignored here, whereas ToLua links a class to its base class's metatable;
            // Push instead walks up BaseType to the nearest registered class.
            L.GetField(LuaRegistry.Index, "tolua_class");
            L.PushString(t.FullName);
            L.NewTable();
            L.NewTable();
            L.NewTable();
        }

        public void RegFunction(string name, LuaCSFunction func) {
            PushWrapped(func);
            L.SetField(-4, name);
        }

        public void RegVar(string name, LuaCSFunction get, LuaCSFunction set) {
            PushWrapped(get);
            L.SetField(-3, name);
            if (set == null) return;
            PushWrapped(set);
            L.SetField(-2, name);
        }

        public void EndClass() { Check(L.PCall(4, 0, 0) != LuaStatus.OK); }

        private void PushWrapped(LuaCSFunction func) {
            L.GetField(LuaRegistry.Index, "tolua_wrap");
            L.PushCFunction(Keep(new KeraLua.LuaFunction(func)));
            L.Call(1, 1);
        }

        // An object of another kind becomes a userdata holding a handle to it, with the
        // metatable of its nearest registered class.
        internal static void Push(Lua L, object o) {
            switch (o) {
                case null: L.PushNil(); break;
                case bool b: L.PushBoolean(b); break;
                case string s: L.PushString(s); break;
                case int i: L.PushInteger(i); break;
                case long l: L.PushInteger(l); break;
                case float f: L.PushNumber(f); break;
                case double d: L.PushNumber(d); break;
                default:
                    Marshal.WriteIntPtr(L.NewUserData(IntPtr.Size), GCHandle.ToIntPtr(GCHandle.Alloc(o)));
                    for (Type t = o.GetType(); L.GetField(LuaRegistry.Index, t.FullName) == LuaType.Nil; t = t.BaseType) L.Pop(1);
                    L.SetMetaTable(-2);
                    break;
            }
        }

        internal static object ToObject(Lua L, int pos) {
            switch (L.Type(pos)) {
                case LuaType.Boolean: return L.ToBoolean(pos);
                case LuaType.Number: return L.IsInteger(pos) ? (object)L.ToInteger(pos) : L.ToNumber(pos);
                case LuaType.String: return L.ToString(pos, false);
                case LuaType.Function:
                    L.PushCopy(pos);
                    return new LuaFunction(L, L.Ref(LuaRegistry.Index));
                case LuaType.UserData:
                    if (L.GetMetaField(pos, "__cs") == LuaType.Nil) return null;
                    L.Pop(1);
                    return GCHandle.FromIntPtr(Marshal.ReadIntPtr(L.ToUserData(pos))).Target;
                default: return null;
            }
        }
    }

    public class LuaFunction {
        private readonly Lua L;
        private readonly int reference;

        internal LuaFunction(Lua L, int reference) {
            this.L = L;
            this.reference = reference;
        }

        /// <summary>Calls the function in protected mode; a Lua error becomes a LuaException.</summary>
        public object[] Call(params object[] args) {
            int top = L.GetTop();
            L.RawGetInteger(LuaRegistry.Index, reference);
            foreach (object arg in args) LuaState.Push(L, arg);
            if (L.PCall(args.Length, -1, 0) != LuaStatus.OK) {
                string error = L.ToString(-1, false);
                L.SetTop(top);
                throw new LuaException(error);
            }
            object[] results = new object[L.GetTop() - top];
            for (int i = 0; i < results.Length; i++) results[i] = LuaState.ToObject(L, top + 1 + i);
            L.SetTop(top);
            return results;
        }
    }

    public static class ToLua {
        public static void CheckArgsCount(IntPtr L, int count) {
            int given = LuaState.Get(L).GetTop();
            if (given != count) throw new LuaException("expected " + count + " arguments, got " + given);
        }

        public static string CheckString(IntPtr L, int stackPos) {
            Lua lua = LuaState.Get(L);
            LuaType type = lua.Type(stackPos);
            if (type != LuaType.String && type != LuaType.Nil) throw ArgError(lua, stackPos, "string");
            return (string)LuaState.ToObject(lua, stackPos);
        }

        public static object CheckObject(IntPtr L, int stackPos, Type type) {
            Lua lua = LuaState.Get(L);
            object o = LuaState.ToObject(lua, stackPos);
            if (!lua.IsNil(stackPos) && !type.IsInstanceOfType(o)) throw ArgError(lua, stackPos, type.FullName);
            return o;
        }

        public static object ToObject(IntPtr L, int stackPos) { return LuaState.ToObject(LuaState.Get(L), stackPos); }

        internal static LuaException ArgError(Lua L, int pos, string expected) {
            // Failed argument checks here throw a LuaException, where ToLua's checks such as
            // luaL_checknumber raise a Lua error at once.
            return new LuaException("bad argument #" + pos + " (" + expected + " expected, got " + L.TypeName(pos) + ")");
        }
    }

    public static class LuaDLL {
        public static double luaL_checknumber(IntPtr L, int stackPos) {
            Lua lua = LuaState.Get(L);
            double? n = lua.ToNumberX(stackPos);
            if (n == null) throw ToLua.ArgError(lua, stackPos, "number");
            return n.Value;
        }

        public static void lua_pushinteger(IntPtr L, long n) { LuaState.Get(L).PushInteger(n); }

        public static void lua_pushboolean(IntPtr L, bool value) { LuaState.Get(L).PushBoolean(value); }

        public static void lua_pushstring(IntPtr L, string str) { LuaState.Get(L).PushString(str); }

        public static void lua_pushnil(IntPtr L) { LuaState.Get(L).PushNil(); }

        /// <summary>Returns the error marker and the message; the Lua wrapper raises them.</summary>
        public static int toluaL_exception(IntPtr L, Exception e) {
            // ToLua's version raises the Lua error itself instead of returning values to the
            // caller.
            Lua lua = LuaState.Get(L);
            lua.GetField(LuaRegistry.Index, "tolua_error");
            lua.PushString(e.Message);
            return 2;
        }
    }
}
