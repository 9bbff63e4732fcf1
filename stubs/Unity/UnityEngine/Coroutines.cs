// Stand-in for Unity's coroutines, yield instructions and Invoke, run by the Engine loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Engine.Wait wait;
        internal int resumeFrame;
        internal float resumeAt;
        internal Coroutine waitingFor;
        internal AsyncOperation waitingOp;
        internal bool done;
    }

    public static partial class Engine
    {
        internal enum Wait { Frame, Seconds, FixedUpdate, EndOfFrame, Coroutine, Operation }

        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine, methodName = methodName };
            co.stack.Push(routine);
            Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co)
        {
            if (co == null || co.owner != owner) return;
            Finish(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in Coroutines.Where(c => c.owner == owner).ToArray()) Finish(co);
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            Coroutines.Remove(co);
        }

        /// <summary>Runs the coroutine until its next yield and records what it waits for.</summary>
        private static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        co.wait = Wait.Frame; co.resumeFrame = Time.frameCount + 1; return;
                    case WaitForSeconds w:
                        co.wait = Wait.Seconds; co.resumeAt = Time.time + w.seconds; return;
                    case WaitForFixedUpdate _:
                        co.wait = Wait.FixedUpdate; return;
                    case WaitForEndOfFrame _:
                        co.wait = Wait.EndOfFrame; return;
                    case Coroutine c:
                        co.wait = Wait.Coroutine; co.waitingFor = c; return;
                    case AsyncOperation op:
                        co.wait = Wait.Operation; co.waitingOp = op; return;
                    case IEnumerator nested:
                        co.stack.Push(nested); continue;
                    default:
                        co.wait = Wait.Frame; co.resumeFrame = Time.frameCount + 1; return;
                }
            }
        }

        internal static void ResumeCoroutines(Wait phase)
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner == null || co.owner.destroyed || !co.owner.go.activeInHierarchy) { Finish(co); continue; }
                bool ready;
                switch (co.wait)
                {
                    case Wait.Frame: ready = phase == Wait.Frame && Time.frameCount >= co.resumeFrame; break;
                    case Wait.Seconds: ready = phase == Wait.Frame && Time.time >= co.resumeAt; break;
                    case Wait.FixedUpdate: ready = phase == Wait.FixedUpdate; break;
                    case Wait.EndOfFrame: ready = phase == Wait.EndOfFrame; break;
                    case Wait.Coroutine: ready = phase == Wait.Frame && (co.waitingFor == null || co.waitingFor.done); break;
                    case Wait.Operation: ready = phase == Wait.Frame && (co.waitingOp == null || co.waitingOp.isDone); break;
                    default: ready = false; break;
                }
                if (ready) Advance(co);
            }
        }

        // ── Invoke ──

        private sealed class PendingInvoke
        {
            public MonoBehaviour owner;
            public string method;
            public float at;
            public float repeat;
        }

        private static readonly List<PendingInvoke> Invokes = new List<PendingInvoke>();

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat)
            => Invokes.Add(new PendingInvoke { owner = owner, method = method, at = Time.time + delay, repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour owner, string method)
            => Invokes.RemoveAll(i => i.owner == owner && (method == null || i.method == method));

        private static void RunInvokes()
        {
            foreach (var inv in Invokes.ToArray())
            {
                if (!Invokes.Contains(inv) || Time.time < inv.at) continue;
                if (inv.owner.destroyed) { Invokes.Remove(inv); continue; }
                if (inv.repeat > 0f) inv.at += inv.repeat;
                else Invokes.Remove(inv);
                // If the named method does not exist, Send only returns false here and nothing is
                // logged, while Unity logs an error that the invoked method couldn't be called.
                if (inv.owner.isActiveAndEnabled || inv.repeat <= 0f) Send(inv.owner, inv.method);
            }
        }
    }
}
