/*
 * Calls the WXTools binding from Lua and checks what reaches Lua and the calls that GameActivity
 * records: login, shares, device state, quit and pay, and how the binding reports wrong calls.
 */
using System;
using System.IO;
using LuaFramework;
using UnityEngine;
using Xunit;

public class WXToolsTests : IDisposable {
    private readonly Game game = new Game();

    public void Dispose() { game.Dispose(); }

    [Fact]
    public void LoginHandsTheUserToLuaOnlyAfterInit() {
        // Before WXInit the login raises a Lua error, which pcall turns into false and a message
        // string.
        object[] early = game.Lua("return pcall(LuaFramework.WXTools.WXLogin)");
        Assert.Equal(false, early[0]);
        Assert.IsType<string>(early[1]);

        game.Lua("LuaFramework.WXTools.WXInit('app', 'secret', 'snsapi_userinfo', 'state') LuaFramework.WXTools.WXLogin()");
        // After init the user JSON goes to Network.OnWXMsg, which the entry script keeps in
        // Network.login.
        Assert.Equal("{\"unionid\":\"test-union-id\",\"nickname\":\"Player One\",\"headimgurl\":\"head.png\"}",
            game.Lua("return Network.login")[0]);
    }

    [Fact]
    public void SharesReachTheActivity() {
        game.Lua("LuaFramework.WXTools.SharedToWX('https://game.test/room/1', 1, 'title', 'desc')");
        Assert.Contains("sharedToWx https://game.test/room/1 1 title desc", game.activity.calls);

        string shot = Application.persistentDataPath + "/screenShot.png";
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(shot, "old");
        game.Lua("LuaFramework.WXTools.SharedImgToWX(0)");
        game.Frames(2, 0.1f);
        // The stale file shows the capture overwrote it, and exactly one shareImgToWx call carries
        // its path and 0.
        Assert.Equal(new[] { "shareImgToWx " + shot + " 0" }, game.activity.calls.FindAll(c => c.StartsWith("shareImg")));
        Assert.Equal(0x89, File.ReadAllBytes(shot)[0]);
    }

    [Fact]
    public void DeviceStateComesBackAsIntegers() {
        // Lua integers come back as long, and math.type shows the battery value is an integer, not
        // a float.
        Assert.Equal(new object[] { 1L, 3L, 85L, "integer" }, game.Lua(@"local W = LuaFramework.WXTools
            return W.GetNetType(), W.GetSignalStrength(), W.GetBatteryState(), math.type(W.GetBatteryState())"));
    }

    [Fact]
    public void QuitGameQuitsTheAppThroughTheActivity() {
        game.Lua("LuaFramework.WXTools.QuitGame()");
        Assert.Contains("onBackPressed", game.activity.calls);
        // Quit goes through onBackPressed, and the next Step ends the run.
        Assert.False(Host.Step(0));
        Assert.Contains("~ResourceManager was destroy!", game.output.ToString());
    }

    [Fact]
    public void PayReachesTheActivityAndStaysUnpaid() {
        game.Lua("LuaFramework.WXTools.OnBuyItem('u1', 'gem100')");
        Assert.Contains("pay u1 gem100 unpaid", game.activity.calls);
    }

    [Fact]
    public void BindingRaisesCatchableErrorsAndKeepsWorking() {
        // A wrong argument count, a wrong argument type and an assignment to STATIC_SCREENSHOT
        // each fail inside pcall, and afterwards the value and GetNetType are unchanged.
        object[] r = game.Lua(@"local W = LuaFramework.WXTools
            local countOk, countError = pcall(W.WXInit, 'a', 'b', 'c')
            local typeOk, typeError = pcall(W.SharedImgToWX, 'x')
            local setOk = pcall(function() W.STATIC_SCREENSHOT = 'y' end)
            return W.STATIC_SCREENSHOT, countOk, countError, typeOk, typeError, setOk, W.GetNetType()");
        Assert.Equal("screenShot.png", r[0]);
        Assert.Equal(new object[] { false, false, false, 1L }, new[] { r[1], r[3], r[5], r[6] });
        Assert.Contains("expected 4 arguments, got 3", (string)r[2]);
        Assert.Contains("bad argument #1 (number expected, got string)", (string)r[4]);
    }

    [Fact]
    public void InstancesReachTheWrapWithColonCalls() {
        WXTools wx = game.go.GetComponent<WXTools>();
        WXTools other = new GameObject("Other").AddComponent<WXTools>();
        // The same component passed twice compares equal and another instance does not;
        // OnWeixinShare works when called with its instance but fails with a string in that place.
        object[] r = game.Lua(@"local a, b, c = ...
            return tostring(a), a == b, a == c, (pcall(a.OnWeixinShare, a, 'code')), (pcall(a.OnWeixinLogin, 'code'))",
            wx, wx, other);
        Assert.Equal(new object[] { "GameManager (LuaFramework.WXTools)", true, false, true, false }, r);
    }
}
