/*
 * Exposes the static and instance members of LuaFramework.WXTools to Lua scripts through ToLua.
 * Register binds each Lua name to a C# callback, and every callback follows one pattern. It checks
 * the argument count, reads and type-checks each argument from the Lua stack, calls the matching
 * WXTools member and pushes any result. It returns how many values it pushed back to Lua.
 * Exceptions thrown inside the try blocks are handed to toluaL_exception, which turns them into
 * Lua errors instead of letting them cross into native code.
 */
using System;

public class LuaFramework_WXToolsWrap
{
	public static void Register(LuaInterface.LuaState L)
	{
		// Naming MonoBehaviour as the base type links the Lua class to that type's registration,
		// so every call between BeginClass and EndClass adds to the WXTools table.
		L.BeginClass(typeof(LuaFramework.WXTools), typeof(UnityEngine.MonoBehaviour));
		L.RegFunction("WXInit", WXInit);
		L.RegFunction("WXLogin", WXLogin);
		L.RegFunction("SharedToWX", SharedToWX);
		L.RegFunction("GetNetType", GetNetType);
		L.RegFunction("GetSignalStrength", GetSignalStrength);
		L.RegFunction("GetBatteryState", GetBatteryState);
		L.RegFunction("SharedImgToWX", SharedImgToWX);
		L.RegFunction("QuitGame", QuitGame);
		L.RegFunction("OnWeixinShare", OnWeixinShare);
		L.RegFunction("OnWeixinLogin", OnWeixinLogin);
		L.RegFunction("OnBuyItem", OnBuyItem);
		// Maps Lua's __eq metamethod to op_Equality, so == between two wrapped objects uses
		// Unity's object equality rather than reference identity on the Lua side.
		L.RegFunction("__eq", op_Equality);
		L.RegFunction("__tostring", Lua_ToString);
		// The setter is null, so STATIC_SCREENSHOT is read-only from Lua.
		L.RegVar("STATIC_SCREENSHOT", get_STATIC_SCREENSHOT, null);
		L.EndClass();
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int WXInit(IntPtr L)
	{
		try
		{
			// Exactly four arguments are required. CheckString raises a Lua error if any of them
			// is not a string.
			LuaInterface.ToLua.CheckArgsCount(L, 4);
			System.String arg0 = LuaInterface.ToLua.CheckString(L, 1);
			System.String arg1 = LuaInterface.ToLua.CheckString(L, 2);
			System.String arg2 = LuaInterface.ToLua.CheckString(L, 3);
			System.String arg3 = LuaInterface.ToLua.CheckString(L, 4);
			LuaFramework.WXTools.WXInit(arg0, arg1, arg2, arg3);
			return 0;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int WXLogin(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 0);
			LuaFramework.WXTools.WXLogin();
			return 0;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int SharedToWX(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 4);
			System.String arg0 = LuaInterface.ToLua.CheckString(L, 1);
			// luaL_checknumber returns a double, and the cast truncates toward zero, so 2.9 from
			// Lua arrives as 2 and -1.5 arrives as -1.
			int arg1 = (int)LuaInterface.LuaDLL.luaL_checknumber(L, 2);
			System.String arg2 = LuaInterface.ToLua.CheckString(L, 3);
			System.String arg3 = LuaInterface.ToLua.CheckString(L, 4);
			LuaFramework.WXTools.SharedToWX(arg0, arg1, arg2, arg3);
			return 0;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int GetNetType(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 0);
			System.Int32 o = LuaFramework.WXTools.GetNetType();
			// Returning 1 tells Lua that one value, the pushed integer, is the call's result.
			LuaInterface.LuaDLL.lua_pushinteger(L, o);
			return 1;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int GetSignalStrength(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 0);
			System.Int32 o = LuaFramework.WXTools.GetSignalStrength();
			LuaInterface.LuaDLL.lua_pushinteger(L, o);
			return 1;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int GetBatteryState(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 0);
			System.Int32 o = LuaFramework.WXTools.GetBatteryState();
			LuaInterface.LuaDLL.lua_pushinteger(L, o);
			return 1;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int SharedImgToWX(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 1);
			// Same truncating cast as in SharedToWX; a fractional number loses its fraction before
			// it reaches SharedImgToWX.
			int arg0 = (int)LuaInterface.LuaDLL.luaL_checknumber(L, 1);
			LuaFramework.WXTools.SharedImgToWX(arg0);
			return 0;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int QuitGame(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 0);
			LuaFramework.WXTools.QuitGame();
			return 0;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int OnWeixinShare(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 2);
			// OnWeixinShare is an instance method, so slot 1 must hold the WXTools object, as with
			// colon call syntax. That is why two arguments are counted for one string parameter.
			LuaFramework.WXTools obj = (LuaFramework.WXTools)LuaInterface.ToLua.CheckObject(L, 1, typeof(LuaFramework.WXTools));
			string arg0 = LuaInterface.ToLua.CheckString(L, 2);
			obj.OnWeixinShare(arg0);
			return 0;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int OnWeixinLogin(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 2);
			LuaFramework.WXTools obj = (LuaFramework.WXTools)LuaInterface.ToLua.CheckObject(L, 1, typeof(LuaFramework.WXTools));
			string arg0 = LuaInterface.ToLua.CheckString(L, 2);
			obj.OnWeixinLogin(arg0);
			return 0;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int OnBuyItem(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 2);
			// OnBuyItem is static, so both stack slots are plain strings and no instance is read.
			System.String arg0 = LuaInterface.ToLua.CheckString(L, 1);
			System.String arg1 = LuaInterface.ToLua.CheckString(L, 2);
			LuaFramework.WXTools.OnBuyItem(arg0, arg1);
			return 0;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int op_Equality(IntPtr L)
	{
		try
		{
			LuaInterface.ToLua.CheckArgsCount(L, 2);
			// ToObject does no type check. A value that is not a UnityEngine.Object throws
			// InvalidCastException, which the catch turns into a Lua error. Unity's == also treats
			// a destroyed object as equal to null.
			UnityEngine.Object arg0 = (UnityEngine.Object)LuaInterface.ToLua.ToObject(L, 1);
			UnityEngine.Object arg1 = (UnityEngine.Object)LuaInterface.ToLua.ToObject(L, 2);
			bool o = arg0 == arg1;
			LuaInterface.LuaDLL.lua_pushboolean(L, o);
			return 1;
		}
		catch (Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int Lua_ToString(IntPtr L)
	{
		// There is no try block here. A nil or unknown value in slot 1 yields null, and nil is
		// then returned instead of a string.
		object obj = LuaInterface.ToLua.ToObject(L, 1);

		if (obj != null)
		{
			LuaInterface.LuaDLL.lua_pushstring(L, obj.ToString());
		}
		else
		{
			LuaInterface.LuaDLL.lua_pushnil(L);
		}

		return 1;
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	static int get_STATIC_SCREENSHOT(IntPtr L)
	{
		// The field is read at each access from Lua, so the string pushed is its value at the
		// moment of the read.
		LuaInterface.LuaDLL.lua_pushstring(L, LuaFramework.WXTools.STATIC_SCREENSHOT);
		return 1;
	}
}
