// Stand-in for the Unity engine: animators (no clips play: parameters and bones come only from what is given), curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15, LeftHand = 17 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
    }

    public class Avatar : Object
    {
        public bool isHuman { get; internal set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> values = new();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public bool isHuman => avatar != null && avatar.isHuman;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters.ToArray() ?? Array.Empty<AnimatorControllerParameter>();
        /// <summary>
        /// Gives null for every bone here, while Unity gives the bone's transform on a humanoid
        /// avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public void SetBool(string name, bool value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void Play(string stateName) { }
        public void Rebind() => values.Clear();
        public void Update(float deltaTime) { }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }
        /// <summary>
        /// Joins neighbouring keys with straight lines, while Unity interpolates along the keys'
        /// tangents.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) { var a = keys[i - 1]; var b = keys[i]; return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time); }
            return keys[^1].value;
        }
    }
}
