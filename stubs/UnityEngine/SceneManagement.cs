// Stand-in for the Unity engine (no Unity on this machine): one scene, plain values.
namespace UnityEngine.SceneManagement
{
    // src only names this namespace; a type is needed for the namespace to exist.
    public struct Scene
    {
        public string name => "Main";
    }
}
