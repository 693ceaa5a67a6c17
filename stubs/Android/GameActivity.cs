// Stand-in for the game's Android activity (WeChat sign-in and share, device state, back press,
// payment); not the activity's code. Device values and the signed-in user come from activity.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

namespace com.unity3d.player {
    public static class UnityPlayer {
        public static GameActivity currentActivity = new GameActivity();
    }

    public class GameActivity {
        private static readonly JsonNode settings =
            JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "activity.json")));
        /// <summary>Every call that reached the activity, as "name arg1 arg2 ...".</summary>
        public readonly List<string> calls = new List<string>();
        private string appId;

        private void Record(string method, params object[] args) {
            string call = (method + " " + string.Join(" ", args)).TrimEnd();
            calls.Add(call);
            Debug.Log("[activity] " + call);
        }

        public void SetWXParams(string appId, string secret, string scope, string state) {
            Record("SetWXParams", appId, secret, scope, state);
            this.appId = appId;
        }

        public void SetLoginWXTimeOut(int seconds) { Record("SetLoginWXTimeOut", seconds); }

        // Answers the signed-in user once SetWXParams has been called, else nothing.
        public string loginToWX() {
            Record("loginToWX");
            if (appId == null) return null;
            return JsonSerializer.Serialize(new Dictionary<string, string> {
                { "unionid", (string)settings["unionid"] },
                { "nickname", (string)settings["nickname"] },
                { "headimgurl", (string)settings["headimgurl"] } });
        }

        public void sharedToWx(string url, int scene, string title, string desp) { Record("sharedToWx", url, scene, title, desp); }

        public void shareImgToWx(string path, int scene) { Record("shareImgToWx", path, scene); }

        public int getNetType() { return (int)settings["netType"]; }

        public int getSignalStrength() { return (int)settings["signalStrength"]; }

        public int getBatteryState() { return (int)settings["batteryState"]; }

        public void onBackPressed() {
            Record("onBackPressed");
            Application.Quit();
        }

        // No billing service here: every payment answers unpaid.
        public bool pay(string userId, string itemId) {
            Record("pay", userId, itemId, "unpaid");
            return false;
        }
    }
}
