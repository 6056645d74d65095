// Stands in for the Unity engine: animator, avatar and clips (inert: nothing is animated).
namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public sealed class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; internal set; }
        public bool isValid { get; internal set; }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
    }
}
