/*
 * Checks LocalData settings saved through PlayerPrefs and read back after a cleared cache, and
 * ResourceManager bundles, some preloaded at start and others read from disk once.
 */
using System.IO;
using System.Reflection;
using LuaFramework;
using UnityEngine;
using Xunit;

public class SettingsAndResourcesTests {
    // A new run of the program: LocalData reads PlayerPrefs again.
    private static void Restart() {
        // The private static targetData cache is nulled by reflection.
        typeof(LocalData).GetField("targetData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    [Fact]
    public void SavedSettingsComeBackAfterARestart() {
        using (new Game()) {
            Restart();
            LocalData.Set_Item("name", "Li");
            LocalData.Set_Item("vol", 5);
            LocalData.Set_Item("music", 0.5f);
            LocalData.Set_Item("old", "x");
            // Setting null removes the key: Get_Item gives null and the saved JSON has no old
            // entry.
            LocalData.Set_Item("old", null);
            LocalData.SaveData();
            Restart();
            Assert.Equal("Li", LocalData.Get_Item("name"));
            // Numbers come back as strings, 5 as "5" and 0.5f as "0.5", while the saved JSON keeps
            // them as numbers.
            Assert.Equal("5", LocalData.Get_Item("vol"));
            Assert.Equal("0.5", LocalData.Get_Item("music"));
            Assert.Null(LocalData.Get_Item("old"));
            Assert.Null(LocalData.Get_Item("never"));
            Assert.Equal("{\"name\":\"Li\",\"vol\":5,\"music\":0.5}", PlayerPrefs.GetString("HahaMajiang"));
        }
    }

    [Fact]
    public void SharedBundlesArePreloadedAndOthersLoadOnce() {
        using (Game game = new Game(Game.Entry, "sharedPrefab_ui.unity3d", "sharedPrefab_ui.unity3d.meta",
            "gameSounds.unity3d", "level1.unity3d")) {
            Assert.Contains("heart send time", game.output.ToString());
            ResourceManager resources = game.go.GetComponent<ResourceManager>();
            // Every data file is deleted, so only bundles already held can still be returned: the
            // shared one and gameSounds, but not the .meta file or level1.
            foreach (string file in Directory.GetFiles(Util.DataPath)) File.Delete(file);
            Assert.NotNull(resources.LoadBundle("sharedPrefab_ui"));
            Assert.Same(resources.LoadBundle("gameSounds"), resources.GetSoundBundle());
            Assert.Throws<FileNotFoundException>(() => resources.LoadBundle("sharedPrefab_ui.meta"));
            Assert.Throws<FileNotFoundException>(() => resources.LoadBundle("level1"));

            File.WriteAllText(Util.DataPath + "level1.unity3d", "level");
            AssetBundle level = resources.LoadBundle("level1");
            File.Delete(Util.DataPath + "level1.unity3d");
            // The same object comes back after the file is gone, so level1 is read from disk only
            // once.
            Assert.Same(level, resources.LoadBundle("level1"));
        }
    }
}
