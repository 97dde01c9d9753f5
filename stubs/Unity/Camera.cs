// Stand-in for the Unity engine (UnityEngine): cameras. No rendering; a camera is its transform,
// its field of view and its culling mask.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>() is var all && all.Length > 0
            ? System.Array.Find(all, c => c.CompareTag("MainCamera")) : null;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.01f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        // No renderer here: every camera reports the forward path it would draw with.
        public RenderingPath actualRenderingPath => RenderingPath.Forward;

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            cullingMask = other.cullingMask;
            depth = other.depth;
            clearFlags = other.clearFlags;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }
}
