// Stand-in for UnityEngine.SceneManagement (one scene at a time; the host program loads the next) and UnityEngine.Resources.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{

    public struct Scene
    {
        public string name => "main";
        public int handle => 1;
        public string path => "";
        public bool IsValid() => true;
        public override bool Equals(object other) => other is Scene;
        public override int GetHashCode() => 0;
        public static bool operator ==(Scene a, Scene b) => true;
        public static bool operator !=(Scene a, Scene b) => false;
    }

    public static class SceneManager
    {
        /// <summary>Glue for the host program (not a Unity API): it loads a scene by name (after the frame).</summary>
        public static Action<string> HostLoadScene;

        public static Scene GetActiveScene() => default;

        public static void LoadScene(string sceneName) => HostLoadScene?.Invoke(sceneName);
    }
}

namespace UnityEngine
{

    public sealed class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAllIncludingAssets<T>();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAllIncludingAssets(type);
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}
