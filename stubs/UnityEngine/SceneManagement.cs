// Stand-in for the Unity engine (no Unity on this machine): the scene namespace, no more.
namespace UnityEngine.SceneManagement
{
    // src only names this namespace; a type is needed for the namespace to exist.
    public struct Scene { }
}
