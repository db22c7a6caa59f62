// Stand-in for UnityEngine.SceneManagement: Scene, only as far as telling a live object (in the
// scene) from a prefab asset (in none).
namespace UnityEngine.SceneManagement;

public struct Scene
{
    private readonly bool _valid;

    internal Scene(bool valid)
    {
        _valid = valid;
    }

    public bool IsValid() => _valid;
}
