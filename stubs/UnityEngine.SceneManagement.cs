// Stand-in for Unity's UnityEngine.SceneManagement: a scene is only a name here, and loading one
// destroys every object not kept by DontDestroyOnLoad.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single
    }

    public struct Scene
    {
        public Scene(string name)
        {
            this.name = name;
        }

        public string name { get; private set; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            foreach (GameObject gameObject in Object.Registry.OfType<GameObject>().ToArray())
            {
                if (gameObject != null && gameObject.transform.parent == null && !gameObject.KeptOnLoad) Object.Destroy(gameObject);
            }
            if (sceneLoaded != null) sceneLoaded(new Scene(sceneName), LoadSceneMode.Single);
        }
    }
}
