// Stand-in for UnityEngine.SceneManagement (one scene, always loaded) and UnityEngine.Resources.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        public string name => "main";
        public int handle => 1;
        public string path => "";
        public int buildIndex => 0;
        public bool isLoaded => true;
        public bool IsValid() => true;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() => GameObject.AllLive().Where(g => g.transform.parent == null).ToArray();
        public override bool Equals(object other) => other is Scene;
        public override int GetHashCode() => 0;
        public static bool operator ==(Scene a, Scene b) => true;
        public static bool operator !=(Scene a, Scene b) => false;
    }

    public static class SceneManager
    {
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => default;
        public static Scene GetSceneAt(int index) => default;
        public static Scene GetSceneByName(string name) => default;
        public static bool SetActiveScene(Scene scene) => true;
        public static void LoadScene(string sceneName) { }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { }
        public static void LoadScene(int sceneBuildIndex) { }
        public static AsyncOperation LoadSceneAsync(string sceneName) => new AsyncOperation();
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => new AsyncOperation();
        public static AsyncOperation UnloadSceneAsync(string sceneName) => new AsyncOperation();
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation { public Object asset => null; }

    public sealed class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAllIncludingAssets<T>();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAllIncludingAssets(type);
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();
        public static Object[] LoadAll(string path) => Array.Empty<Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        public static ResourceRequest LoadAsync(string path) => new ResourceRequest();
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest();
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}
