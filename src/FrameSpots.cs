using UnityEngine;

namespace StraftatTournaments;

// How far the local player's view turns between fixed spots of each frame, summed per spot:
// the start of the frame's updates, before and after the mouse look, and just before rendering.
internal static class FrameSpots
{
    internal static readonly string[] Names =
        { "beforeUpdate", "updateBeforeMouseLook", "afterMouseLook", "afterLateUpdate" };
    internal static readonly float[] Bucket = new float[4];
    static bool _have;
    static bool _looked;
    static float _yaw, _pitch;
    // the controller sampled (the local player), set from outside
    internal static System.Func<FirstPersonController> Who = () => null;

    [DefaultExecutionOrder(-32000)]
    sealed class Early : MonoBehaviour { void Update() { Mark(0); _looked = false; } }

    [DefaultExecutionOrder(32000)]
    sealed class Late : MonoBehaviour { void LateUpdate() => Mark(_looked ? 2 : 1); }

    internal static void Install(GameObject host)
    {
        host.AddComponent<Early>();
        host.AddComponent<Late>();
        Application.onBeforeRender += () => Mark(3);
    }

    internal static void Clear()
    {
        for (int i = 0; i < Bucket.Length; i++) Bucket[i] = 0;
        // The pair is dropped too, so the first mark after clearing only seeds.
        _have = false;
    }

    static void Mark(int part)
    {
        try
        {
            var fpc = Who();
            // With no player there is no pair. The next sample only seeds and adds nothing.
            if (fpc == null) { _have = false; return; }
            float yaw = fpc.transform.eulerAngles.y, pitch = fpc.rotationX;
            if (_have)
                Bucket[part] += Mathf.Abs(Mathf.DeltaAngle(_yaw, yaw)) + Mathf.Abs(pitch - _pitch);
            _yaw = yaw; _pitch = pitch; _have = true;
        }
        catch { _have = false; }
    }

    internal static void BeforeMouseLook() => Mark(1);
    internal static void Skip() => _have = false; // look skipped this frame: no pair to count
    /// <summary>
    /// The pair is dropped first, so the mouse look's own turn is never counted. Only drift before
    /// and after it is counted.
    /// </summary>
    internal static void AfterMouseLook() { _have = false; Mark(2); _looked = true; }
}
