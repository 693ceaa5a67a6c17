// Stand-in for the Unity player: adds the start to a GameObject and plays frames until the app quits.
new UnityEngine.GameObject("GameManager").AddComponent<LuaFramework.GameManager>();
UnityEngine.Host.Run();
