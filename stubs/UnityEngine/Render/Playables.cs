// Stands in for the Unity engine: playable graphs and animation playables (inert structs; a default graph is not valid).
using UnityEngine.Playables;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public struct PlayableGraph
    {
        bool valid;

        public static PlayableGraph Create(string name) => new PlayableGraph { valid = true };
        public bool IsValid() => valid;
        public void Destroy() => valid = false;
        public void Play() { }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { }
        /// <summary>
        /// Links nothing and only reports whether the graph is valid, whereas Unity connects the
        /// two playables inside the graph.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) => valid;
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationMixerPlayable
    {
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) => default;
        public void SetInputWeight(int inputIndex, float weight) { }
    }

    public struct AnimationClipPlayable
    {
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => default;
        public void SetTime(double value) { }
        public void SetSpeed(double value) { }
    }

    public struct AnimationPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => default;
        public void SetSourcePlayable<V>(V value) { }
    }
}
