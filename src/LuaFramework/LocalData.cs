/*
 * Keeps all local settings in one in-memory JSON object, which is loaded from a single PlayerPrefs
 * string on first access and written back only when SaveData is called. Get_Item and Set_Item
 * change only the in-memory copy, so their changes are lost unless SaveData runs afterwards.
 */
using LitJson;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LuaFramework
{
    public class LocalData
    {
        private const string DATAKEY = "HahaMajiang";
        private static JsonData targetData = null;
        private static JsonData TargetData
        {
            get
            {
                // Only the first access loads from PlayerPrefs; every later caller shares the same
                // cached object.
                if (targetData == null)
                {
                    targetData = LoadLocalData();
                }
                return targetData;
            }
        }
        /// <summary>
        /// 存储数据
        /// </summary>
        public static void SaveData()
        {
            SaveLocalData(TargetData);
        }
        /// <summary>
        /// 获取键的值
        /// </summary>
        public static string Get_Item(string prop_name)
        {
            // Checking for the key first makes a missing key return null.
            if (!((IDictionary)TargetData).Contains(prop_name))
                return null;

            // Every value comes back as text, so callers parse numbers or booleans themselves.
            return TargetData[prop_name].ToString() ;
        }
        /// <summary>
        /// 设置键的值
        /// </summary>
        public static void Set_Item(string prop_name, object value)
        {
            // null clears the key; JsonData takes no float, so it is stored as a double.
            if (value == null) { ((IDictionary)TargetData).Remove(prop_name); return; }
            TargetData[prop_name] = value is float ? new JsonData((double)(float)value) : new JsonData(value);
        }
        /// <summary>
        /// 存储数据
        /// </summary>
        private static void SaveLocalData(JsonData ld)
        {
            string data=ld.ToJson();
            PlayerPrefs.SetString(DATAKEY, data);
        }
        /// <summary>
        /// 读取数据
        /// </summary>
        private static JsonData LoadLocalData()
        {
            JsonData ld;
            if (!PlayerPrefs.HasKey(DATAKEY))
            {
                // With nothing stored yet, this untyped JsonData becomes an object on its first
                // keyed access.
                ld = new JsonData();
            }
            else
            {
                string data = PlayerPrefs.GetString(DATAKEY);
                // If the stored string is not valid JSON, ToObject throws and targetData stays
                // null, so the next access tries to load again.
                ld = JsonMapper.ToObject(data);
            }
            return ld;
        }
    }
}
