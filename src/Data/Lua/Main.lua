-- Entry script, standing for the game's Lua scripts: prints what the network and WeChat hand to
-- Lua, signs in, reads the network type, then quits.
Network = {}

function Network.OnSocket(key, data, socketId)
    print("Network.OnSocket", key, data, socketId)
end

function Network.OnWXMsg(json)
    print("Network.OnWXMsg", json)
end

function Network.Unload()
    print("Network.Unload")
end

local WXTools = LuaFramework.WXTools
WXTools.WXInit("wx-app-id", "wx-secret", "snsapi_userinfo", "login")
WXTools.WXLogin()
print("net type", WXTools.GetNetType())
WXTools.QuitGame()
