// Stand-in for UnityEngine.Animator and its value types: parameters, the state last played or cross-faded (its time advancing),
// IK goals kept, bones found by name; OnAnimatorMove and OnAnimatorIK sent each animator update. No clips: no pose; root motion from the controller's speed per blend value.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4, Trigger = 9 }
    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }

    public enum HumanBodyBones
    {
        Hips = 0, LeftFoot = 5, RightFoot = 6, LeftHand = 17, RightHand = 18,
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        internal int? hash;
        public int nameHash => hash ?? Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        internal int m_ShortName, m_FullPath;
        internal float m_Time, m_Length;

        public int shortNameHash => m_ShortName;
        /// <summary>Time in the state over its length (the stand-in's states last one second): 0..1 on the first loop, then on.</summary>
        public float normalizedTime => m_Length > 0f ? m_Time / m_Length : 0f;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_ShortName || h == m_FullPath; }
    }

    /// <summary>
    /// An animator controller asset. Its clips are art and not here; what the game needs of them, the ground speed
    /// its locomotion clips give through root motion, is a blend parameter and the metres per second at value 1.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public string rootMotionParameter;
        public float rootMotionSpeed;
        /// <summary>Further blend parameters whose clips move the root along a local axis (a climb's up and sideways), in metres per second at value 1.</summary>
        public (string parameter, Vector3 localVelocity)[] axisMotions = Array.Empty<(string, Vector3)>();
    }

    public class Animator : Behaviour
    {
        /// <summary>The length given to every state: there are no clips to take it from.</summary>
        internal const float StateLength = 1f;

        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorUpdateMode updateMode;
        public AnimatorCullingMode cullingMode;

        private sealed class Param
        {
            public string name;
            public float f, dampVelocity;
            public bool b;
        }

        private sealed class Layer
        {
            public int state, fullPath;
            public float time;
            public int next, nextFullPath;
            public float nextTime, transitionTime, transitionDuration;
            public bool inTransition;
        }

        private struct IKGoal
        {
            public Vector3 position;
            public Quaternion rotation;
            public float positionWeight, rotationWeight;
            public bool hasPosition, hasRotation;
        }

        [NonSerialized] private Dictionary<int, Param> _params;
        [NonSerialized] private Dictionary<int, Layer> _layers;
        [NonSerialized] private IKGoal[] _ik;
        [NonSerialized] private Vector3? _bodyPosition;

        private Dictionary<int, Param> Params => _params ??= new Dictionary<int, Param>();
        private Dictionary<int, Layer> Layers => _layers ??= new Dictionary<int, Layer>();
        private IKGoal[] IK => _ik ??= new IKGoal[4];

        // ── Hashes ──

        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static readonly uint[] Crc = BuildCrc();

        private static uint[] BuildCrc()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        /// <summary>Unity's name hash (CRC-32 of the UTF-8 name).</summary>
        public static int StringToHash(string name)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) c = Crc[(c ^ b) & 0xFF] ^ (c >> 8);
            int h = unchecked((int)(c ^ 0xFFFFFFFFu));
            lock (Names) Names[h] = name ?? "";
            return h;
        }

        private static string NameOf(int hash) { lock (Names) return Names.TryGetValue(hash, out var n) ? n : null; }
        private static int FullPath(int shortHash) { var n = NameOf(shortHash); return n == null || n.Contains('.') ? shortHash : StringToHash("Base Layer." + n); }

        // ── Parameters ──

        private Param Get(int id, AnimatorControllerParameterType type, bool create)
        {
            if (Params.TryGetValue(id, out var p)) return p;
            if (!create) return null;
            return Params[id] = new Param { name = NameOf(id) ?? "" };
        }

        public AnimatorControllerParameter[] parameters
            => Params.Select(p => new AnimatorControllerParameter { name = p.Value.name, hash = p.Key }).ToArray();

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) { var p = Get(id, AnimatorControllerParameterType.Float, true); p.f = value; p.dampVelocity = 0f; }

        /// <summary>Moves the float toward <paramref name="value"/>, smoothed over about <paramref name="dampTime"/> seconds.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            var p = Get(id, AnimatorControllerParameterType.Float, true);
            if (dampTime <= 0f) { p.f = value; p.dampVelocity = 0f; return; }
            p.f = Mathf.SmoothDamp(p.f, value, ref p.dampVelocity, dampTime, Mathf.Infinity, deltaTime);
        }

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Get(id, AnimatorControllerParameterType.Float, false)?.f ?? 0f;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Get(id, AnimatorControllerParameterType.Bool, true).b = value;
        public bool GetBool(int id) => Get(id, AnimatorControllerParameterType.Bool, false)?.b ?? false;

        /// <summary>A trigger stays set until reset: with no state machine, nothing consumes it.</summary>
        public void SetTrigger(int id) => Get(id, AnimatorControllerParameterType.Trigger, true).b = true;
        public void ResetTrigger(int id) => Get(id, AnimatorControllerParameterType.Trigger, true).b = false;

        // ── States ──

        private Layer LayerAt(int layer) => Layers.TryGetValue(Mathf.Max(0, layer), out var l) ? l : Layers[Mathf.Max(0, layer)] = new Layer();

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);

        /// <summary>Switches to the state at once; the default time restarts it unless it is already the current state.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var l = LayerAt(layer);
            bool same = l.state == stateNameHash && !l.inTransition;
            l.inTransition = false;
            if (same && float.IsNegativeInfinity(normalizedTime)) return;
            l.state = stateNameHash;
            l.fullPath = FullPath(stateNameHash);
            l.time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength;
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
            => StartTransition(stateHashName, fixedTransitionDuration, layer, fixedTimeOffset);

        /// <summary>The next state plays from <paramref name="offset"/> seconds; it becomes current once <paramref name="duration"/> seconds have run.</summary>
        private void StartTransition(int hash, float duration, int layer, float offset)
        {
            var l = LayerAt(layer);
            if (duration <= 0f)
            {
                l.inTransition = false;
                l.state = hash; l.fullPath = FullPath(hash); l.time = offset;
                return;
            }
            l.inTransition = true;
            l.next = hash; l.nextFullPath = FullPath(hash);
            l.nextTime = offset;
            l.transitionTime = 0f;
            l.transitionDuration = duration;
        }

        private AnimatorStateInfo Info(int hash, int full, float time)
            => new AnimatorStateInfo { m_ShortName = hash, m_FullPath = full, m_Time = time, m_Length = StateLength };

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = LayerAt(layerIndex);
            return Info(l.state, l.fullPath, l.time);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            var l = LayerAt(layerIndex);
            return l.inTransition ? Info(l.next, l.nextFullPath, l.nextTime) : default;
        }

        public bool IsInTransition(int layerIndex) => LayerAt(layerIndex).inTransition;

        // ── Root motion (no clips: nothing moves) ──

        /// <summary>The controller asset; its clips' root motion stands here as a speed per unit of a blend parameter.</summary>
        public RuntimeAnimatorController runtimeAnimatorController;
        [NonSerialized] private Vector3 _deltaPosition;

        /// <summary>This update's root motion: forward at the controller's speed times its blend parameter.</summary>
        public Vector3 deltaPosition => _deltaPosition;
        public Quaternion deltaRotation => Quaternion.identity;

        private void RootMotion(float dt)
        {
            var c = runtimeAnimatorController;
            _deltaPosition = applyRootMotion && c != null && !string.IsNullOrEmpty(c.rootMotionParameter)
                ? transform.forward * (GetFloat(c.rootMotionParameter) * c.rootMotionSpeed * dt)
                : Vector3.zero;
            if (applyRootMotion && c != null)
                foreach (var (parameter, localVelocity) in c.axisMotions)
                    _deltaPosition += transform.TransformDirection(localVelocity) * (GetFloat(parameter) * dt);
        }

        // ── Bones and IK ──

        private static readonly Dictionary<HumanBodyBones, string[]> BoneNames = new Dictionary<HumanBodyBones, string[]>
        {
            [HumanBodyBones.Hips] = new[] { "CC_Base_Hip", "CC_Base_Pelvis", "Hips", "mixamorig:Hips" },
            [HumanBodyBones.LeftFoot] = new[] { "CC_Base_L_Foot", "LeftFoot", "mixamorig:LeftFoot" },
            [HumanBodyBones.RightFoot] = new[] { "CC_Base_R_Foot", "RightFoot", "mixamorig:RightFoot" },
            [HumanBodyBones.LeftHand] = new[] { "CC_Base_L_Hand", "LeftHand", "mixamorig:LeftHand" },
            [HumanBodyBones.RightHand] = new[] { "CC_Base_R_Hand", "RightHand", "mixamorig:RightHand" },
        };

        /// <summary>The bone of the rig under the animator, found by its name (Character Creator "CC_Base_*" names, then plain and Mixamo names).</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!BoneNames.TryGetValue(humanBoneId, out var names)) return null;
            foreach (var n in names)
            {
                var t = FindDeep(transform, n);
                if (t != null) return t;
            }
            return null;
        }

        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        private static HumanBodyBones BoneOf(AvatarIKGoal goal) => goal switch
        {
            AvatarIKGoal.LeftFoot => HumanBodyBones.LeftFoot,
            AvatarIKGoal.RightFoot => HumanBodyBones.RightFoot,
            AvatarIKGoal.LeftHand => HumanBodyBones.LeftHand,
            _ => HumanBodyBones.RightHand,
        };

        /// <summary>The goal last set; before that, the goal's bone (or the animator's own transform).</summary>
        public Vector3 GetIKPosition(AvatarIKGoal goal)
        {
            var g = IK[(int)goal];
            if (g.hasPosition) return g.position;
            var bone = GetBoneTransform(BoneOf(goal));
            return bone != null ? bone.position : transform.position;
        }

        public Quaternion GetIKRotation(AvatarIKGoal goal)
        {
            var g = IK[(int)goal];
            if (g.hasRotation) return g.rotation;
            var bone = GetBoneTransform(BoneOf(goal));
            return bone != null ? bone.rotation : transform.rotation;
        }

        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { IK[(int)goal].position = goalPosition; IK[(int)goal].hasPosition = true; }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { IK[(int)goal].rotation = goalRotation; IK[(int)goal].hasRotation = true; }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => IK[(int)goal].positionWeight = Mathf.Clamp01(value);
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => IK[(int)goal].rotationWeight = Mathf.Clamp01(value);
        public float GetIKPositionWeight(AvatarIKGoal goal) => IK[(int)goal].positionWeight;

        /// <summary>The body (hips) position: as last set, else the hips bone, else the animator's transform.</summary>
        public Vector3 bodyPosition
        {
            get
            {
                if (_bodyPosition.HasValue) return _bodyPosition.Value;
                var hips = GetBoneTransform(HumanBodyBones.Hips);
                return hips != null ? hips.position : transform.position;
            }
            set => _bodyPosition = value;
        }

        // ── The update ──

        private static readonly List<Animator> Live = new List<Animator>();

        internal override void OnEngineEnable() { if (!Live.Contains(this)) Live.Add(this); }
        internal override void OnEngineDisable() => Live.Remove(this);
        internal override void OnEngineDestroyed() => Live.Remove(this);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterHooks()
        {
            Engine.AddHook(Engine.Phase.AfterFixedUpdate, 10, () => UpdateAll(true));
            Engine.AddHook(Engine.Phase.AfterUpdate, 10, () => UpdateAll(false));
            Engine.AddReset(Live.Clear);
        }

        /// <summary>AnimatePhysics animators step with each fixed step, the others once a frame (UnscaledTime on unscaled time).</summary>
        private static void UpdateAll(bool fixedStep)
        {
            foreach (var a in Live.ToArray())
            {
                if (a.destroyed || !a.isActiveAndEnabled || (a.updateMode == AnimatorUpdateMode.AnimatePhysics) != fixedStep) continue;
                float dt = a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                a.Advance(dt * a.speed);
                a.RootMotion(dt * a.speed);
                a.SendToScripts("OnAnimatorMove", null);
                a.ResetIKPass();
                a.SendToScripts("OnAnimatorIK", 0);
            }
        }

        /// <summary>Each IK pass starts from the pose: the goals and the body set in the last pass are let go (their weights stay).</summary>
        private void ResetIKPass()
        {
            for (int i = 0; i < IK.Length; i++) IK[i].hasPosition = IK[i].hasRotation = false;
            _bodyPosition = null;
        }

        private void Advance(float dt)
        {
            foreach (var l in Layers.Values)
            {
                l.time += dt;
                if (!l.inTransition) continue;
                l.nextTime += dt;
                l.transitionTime += Mathf.Abs(dt);
                if (l.transitionTime >= l.transitionDuration)
                {
                    l.inTransition = false;
                    l.state = l.next; l.fullPath = l.nextFullPath; l.time = l.nextTime;
                }
            }
        }

        /// <summary>To the enabled scripts on the animator's object, as Unity sends its animation callbacks.</summary>
        private void SendToScripts(string message, object arg)
        {
            foreach (var c in go.ComponentList.ToArray())
                if (c is MonoBehaviour mb && mb.isActiveAndEnabled)
                {
                    if (arg == null) Engine.Send(mb, message);
                    else Engine.Send(mb, message, arg);
                }
        }
    }
}
