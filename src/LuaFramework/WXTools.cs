/*
 * Connects Unity code to methods on the Android current activity for WeChat login, link and
 * screenshot sharing, network and battery queries, quitting and payment. Start stores the activity
 * object and this component in static fields, so a WXTools component must have run Start before
 * any static method is called. The login reply is logged and passed as raw text to the Lua
 * Network.OnWXMsg handler. Screenshot sharing runs as a coroutine on the stored instance and waits
 * for the image file before handing its path to Java.
 */
using System.Collections;
using UnityEngine;
using System.IO;
using LitJson;

namespace LuaFramework
{
    public class WXTools : MonoBehaviour
    {
        public const string STATIC_SCREENSHOT = "screenShot.png";
        static WXTools instance;
        static AndroidJavaClass aj;
        static AndroidJavaObject ao;

        void Start()
        {
            // The activity comes from UnityPlayer's static currentActivity field, and every call
            // below goes through it.
            aj = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            ao = aj.GetStatic<AndroidJavaObject>("currentActivity");
            instance = this;
        }
        
        //微信登录初始化
        public static void WXInit(string APP_ID, string SECRET, string scope, string state)
        {
            ao.Call("SetWXParams", APP_ID, SECRET, scope, state);
            ao.Call("SetLoginWXTimeOut", 90);
        }
        //微信登录
        public static void WXLogin()
        {
            string str = ao.Call<string>("loginToWX");
            Debug.Log("myuni WXLogin return:" + str);
            // If the reply is not JSON, ToObject throws and the Lua handler below is never called.
            JsonData jdMsg = LitJson.JsonMapper.ToObject(str);
            Debug.Log("myuni unionid:" + (string)jdMsg["unionid"]);
            Debug.Log("myuni nickname:" + (string)jdMsg["nickname"]);
            Debug.Log("myuni headimgurl:" + (string)jdMsg["headimgurl"]);
            // Lua receives the original string, not the parsed object.
            Util.CallMethod("Network", "OnWXMsg", str);
        }
        //给微信好友分享链接
        public static void SharedToWX(string url, int scene, string title, string desp)
        {
            ao.Call("sharedToWx", url, scene, title, desp);
        }
        /// <summary>
        /// 分享界面截图
        /// </summary>
        /// <param name="scene"></param>
        public static void SharedImgToWX(int scene)
        {
            Debug.Log("进入微信分享协程");
            // A coroutine needs a live MonoBehaviour, which is why Start keeps the instance.
            instance.StartCoroutine(instance.BeginShare(scene));
        }

        private IEnumerator BeginShare(int scene)
        {
            string fullPath = Application.persistentDataPath + "/" + STATIC_SCREENSHOT;
            Debug.Log("截图位置：" + fullPath);
            //先删除旧截图，后截图
            if (File.Exists(fullPath))
            {
                // Deleting first means the wait below only finishes once the new capture has been
                // written, not when an old file is found.
                File.Delete(fullPath);
            }
            // A bare file name is written under persistentDataPath on mobile, which matches
            // fullPath. The file is written later, so the loop checks for it every 0.1 seconds.
            Application.CaptureScreenshot(STATIC_SCREENSHOT);
            while (!File.Exists(fullPath))yield return new WaitForSeconds(0.1f);
            Debug.Log("截图完成，开始分享");
            ao.Call("shareImgToWx", fullPath, scene);
        }
        //获取网络类型
        public static int GetNetType()
        {
            return ao.Call<int>("getNetType");
        }

        //获取网络信号强度
        public static int GetSignalStrength()
        {
            return ao.Call<int>("getSignalStrength");
        }
        //获取手机电量
        public static int GetBatteryState()
        {
            return ao.Call<int>("getBatteryState");
        }

        /// <summary>
        /// 退出游戏
        /// </summary>
        public static void QuitGame()
        {
            ao.Call("onBackPressed");
        }
        public void OnWeixinShare(string code)
        {
        }

        public void OnWeixinLogin(string code)
        {
        }
        /// <summary>微信充值
        /// </summary>
        /// <param name="userId">用户编号</param>
        /// <param name="itemId">道具编号</param>
        public static void OnBuyItem(string userId,string itemId)
        {
            // Both ids go to the Java pay method unchanged.
            ao.Call("pay", userId, itemId);
        }   
    }
   
}
