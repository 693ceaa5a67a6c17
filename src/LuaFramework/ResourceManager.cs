/*
 * Loads Unity asset bundles from files in Util.DataPath into bundleDic, keyed by file name without
 * the ".unity3d" extension. initialize preloads the shared bundles whose paths match fixed name
 * fragments, and LoadBundle loads any other bundle on first request. OnDestroy unloads every
 * cached bundle together with its loaded assets.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace LuaFramework {
    public class ResourceManager : Manager {
        private AssetBundle shared = null;
        
        private Dictionary<string, AssetBundle> bundleDic =
            new Dictionary<string, AssetBundle>();
        
        void OnDestroy() {
            // shared is never assigned here; the cached bundles are in bundleDic.
            if (shared != null) shared.Unload(true);
            foreach (AssetBundle bundle in bundleDic.Values) bundle.Unload(true);
            Debug.Log("~ResourceManager was destroy!");
        }

        public void initialize(Action func) {
            string uri = Util.DataPath;
                  string[] files = Directory.GetFiles(uri);
            
                  foreach (string item in files) {
                      if (item.Contains("sharedPrefab_") || item.Contains("sharedAtlas_")
                          || item.Contains("sharedPics_") || item.Contains("font_")|| item.Contains("gameSounds")) {
                          	// Files ending in .meta are skipped even when they match one of the
                          	// name fragments.
                          	if(item.Contains(".meta"))continue;
                          string itemTemp=item.Replace(".unity3d",string.Empty);
                          // Only '/' is searched for: "/data/sharedAtlas_ui.unity3d" gives
                          // "sharedAtlas_ui", and a path with no '/' gives -1, which keeps the
                          // whole path.
                          int i = item.LastIndexOf("/");
                          string name=itemTemp.Substring(i+1);
                          byte[] bundleByte = File.ReadAllBytes(item);
                          AssetBundle bundle = AssetBundle.CreateFromMemoryImmediate(bundleByte);
                          // Add throws if two files produce the same name.
                          bundleDic.Add(name, bundle);
                      }
                  }

            if (func != null) func();
        }

        public AssetBundle GetSoundBundle()
        {
            // Throws KeyNotFoundException unless initialize found a file whose name contains
            // "gameSounds".
            return bundleDic["gameSounds"];
        }


        public AssetBundle LoadBundle(string name)
        {
            // Reads Util.DataPath + name + ".unity3d" the first time and serves the cached bundle
            // afterward; File.ReadAllBytes throws if that file is missing.
            if (bundleDic.ContainsKey(name) == false)
            {
                string uri = Util.DataPath + name + ".unity3d";

				byte[] bundleByte = File.ReadAllBytes(uri);
				AssetBundle bundle = AssetBundle.CreateFromMemoryImmediate(bundleByte);
				bundleDic.Add(name, bundle);
            }
            return bundleDic[name];
        }
    }
}
