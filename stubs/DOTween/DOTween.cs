// Stand-in for DOTween (DG.Tweening): tweens advance each frame (scaled or unscaled time), with eases, delay, loops and callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public enum Ease { Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic }
    public enum LoopType { Restart, Yoyo, Incremental }
    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }

    public abstract class Tween
    {
        private static readonly List<Tween> active = new List<Tween>();
        static Tween()
        {
            Engine.UpdateDone += UpdateAll;
            Engine.Resetting += active.Clear;
        }

        internal UnityEngine.Object target;
        internal bool hasTarget, unscaled, started, killed;
        internal float duration, delay, elapsed;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal Action startup;
        internal Action<float> apply;

        internal Tween() { active.Add(this); }

        public float Duration(bool includeLoops = true) => !includeLoops ? duration : loops < 0 ? Mathf.Infinity : duration * loops;

        public void Kill(bool complete = false)
        {
            if (killed) return;
            killed = true;
            active.Remove(this);
            if (!complete || loops < 0) return;
            if (!started) { started = true; startup?.Invoke(); }
            apply?.Invoke(Eval(loopType == LoopType.Yoyo && loops % 2 == 0 ? 0f : 1f));
            if (onComplete != null) Engine.Call(() => onComplete());
        }

        internal float Eval(float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - Mathf.Cos(t * Mathf.PI / 2f);
                case Ease.OutSine: return Mathf.Sin(t * Mathf.PI / 2f);
                case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - (-2f * t + 2f) * (-2f * t + 2f) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - (1f - t) * (1f - t) * (1f - t);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
                default: return 1f - (1f - t) * (1f - t); // OutQuad, DOTween's default ease
            }
        }

        private void Advance(float dt)
        {
            if (hasTarget && target == null) { killed = true; active.Remove(this); return; }
            elapsed += dt;
            if (elapsed < delay) return;
            if (!started) { started = true; startup?.Invoke(); }
            float time = elapsed - delay;
            bool done = loops >= 0 && time >= duration * loops;
            int loop = duration <= 0f ? Math.Max(loops - 1, 0) : done ? loops - 1 : (int)(time / duration);
            float p = done || duration <= 0f ? 1f : (time - loop * duration) / duration;
            // LoopType.Incremental takes this same path as Restart, so each loop replays the same
            // values, whereas DOTween adds the whole change again on every loop.
            if (loopType == LoopType.Yoyo && loop % 2 == 1) p = 1f - p;
            apply?.Invoke(Eval(p));
            if (!done) return;
            killed = true;
            active.Remove(this);
            if (onComplete != null) Engine.Call(() => onComplete());
        }

        private static void UpdateAll()
        {
            foreach (Tween t in active.ToArray())
                if (!t.killed) t.Advance(t.unscaled ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        internal static Tweener Make(UnityEngine.Object target, float duration, Action startup, Action<float> apply) =>
            new Tweener { target = target, hasTarget = !ReferenceEquals(target, null), duration = duration, startup = startup, apply = apply };
    }

    public class Tweener : Tween { }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops; t.loopType = loopType; return t;
        }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.unscaled = isIndependentUpdate; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
    }

    public static class DOVirtual
    {
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            Tweener t = Tween.Make(null, delay, null, null);
            t.ease = Ease.Linear; t.unscaled = ignoreTimeScale; t.onComplete = callback;
            return t;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 from = default;
            return Tween.Make(target, duration, () => from = target.localScale, k => target.localScale = Vector3.LerpUnclamped(from, endValue, k));
        }

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            Quaternion from = default;
            Vector3 fromEuler = default;
            return Tween.Make(target, duration, () => { from = target.rotation; fromEuler = target.eulerAngles; }, k =>
            {
                switch (mode)
                {
                    case RotateMode.LocalAxisAdd: target.rotation = from * Quaternion.Euler(endValue * k); break;
                    case RotateMode.WorldAxisAdd: target.rotation = Quaternion.Euler(endValue * k) * from; break;
                    case RotateMode.FastBeyond360: target.eulerAngles = Vector3.LerpUnclamped(fromEuler, endValue, k); break;
                    default: target.rotation = Quaternion.SlerpUnclamped(from, Quaternion.Euler(endValue), k); break;
                }
            });
        }

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            float from = 0f;
            return Tween.Make(target, duration, () => from = target.alpha, k => target.alpha = Mathf.LerpUnclamped(from, endValue, k));
        }

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            float from = 0f;
            return Tween.Make(target, duration, () => from = target.anchoredPosition.y, k =>
            {
                float y = Mathf.LerpUnclamped(from, endValue, k);
                target.anchoredPosition = new Vector2(target.anchoredPosition.x, snapping ? Mathf.Round(y) : y);
            });
        }
    }
}
