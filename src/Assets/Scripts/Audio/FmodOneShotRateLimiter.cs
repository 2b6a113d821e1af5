/*
 * Throttles repeated FMOD one-shot sounds whose enum name or path mentions a shot or a hit,
 * keeping timing for each sound in a static dictionary. Both Allow overloads build a prefixed key
 * and pass it, with a minimum interval, to AllowInternal. AllowInternal permits up to a fixed
 * number of plays within one frame and otherwise requires the interval to have passed since the
 * last play. Entries that go unused for a while are swept out periodically.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorreTo.Audio
{
    public static class FmodOneShotRateLimiter
    {
        private const float DefaultMinIntervalSeconds = 0.02f;
        private const float HitMinIntervalSeconds = 0.1f;
        private const int MaxPlaysPerFramePerKey = 10;
        private const int CleanupIntervalFrames = 300;
        private const float StaleEntryLifetimeSeconds = 10f;
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(256);
        /// <summary>
        /// Starts at 0, so the first sweep happens once the frame count reaches 300.
        /// </summary>
        private static int s_LastCleanupFrame;

        private struct Entry
        {
            public float LastPlayTime;
            public int LastFrame;
            public int PlaysInFrame;
        }

        public static bool Allow(SoundEvent evt)
        {
            if (!ShouldLimit(evt))
                return true;

            // The "evt:" and "path:" prefixes keep enum keys and path keys apart, so the same
            // sound requested both ways is limited separately.
            string key = $"evt:{(int)evt}";
            return AllowInternal(key, GetMinInterval(evt));
        }

        public static bool Allow(string path)
        {
            // An empty path is always refused, whereas an enum event that is not limited always
            // passes.
            if (string.IsNullOrEmpty(path))
                return false;

            if (!ShouldLimit(path))
                return true;

            string key = "path:" + path;
            return AllowInternal(key, GetMinInterval(path));
        }

        private static float GetMinInterval(SoundEvent evt)
        {
            // Для одиночных имён тоже возможны ложные срабатывания, оставляем консервативный дефолт.
            string evtName = evt.ToString();
            // Contains is case-sensitive here, while the path overloads ignore case.
            if (!evtName.Contains("Hit"))
                return DefaultMinIntervalSeconds;

            return HitMinIntervalSeconds;
        }

        private static float GetMinInterval(string path)
        {
            // Повторные "удары" (частые) делаем строже, чтобы убрать фазер/перегрузку.
            if (path.IndexOf("hit", System.StringComparison.OrdinalIgnoreCase) < 0)
                return DefaultMinIntervalSeconds;

            return HitMinIntervalSeconds;
        }

        private static bool ShouldLimit(SoundEvent evt)
        {
            // Ограничиваем только "частые" короткие SFX.
            string evtName = evt.ToString();
            if (evtName.Contains("Shot")) return true;
            if (evtName.Contains("Hit")) return true;
            return false;
        }

        private static bool ShouldLimit(string path)
        {
            if (path.IndexOf("shot", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (path.IndexOf("hit", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool AllowInternal(string key, float minInterval)
        {
            // Unscaled time keeps the limits in force while the game's time scale is changed or
            // zero.
            float now = Time.unscaledTime;
            int frame = Time.frameCount;

            // Entry is a struct, so every change must be written back into the dictionary.
            if (Entries.TryGetValue(key, out Entry entry))
            {
                // Within one frame the interval check is skipped and only the per-frame cap
                // applies, so a burst of up to ten plays in the same frame goes through.
                if (entry.LastFrame == frame)
                {
                    // Защита от ситуации, когда спам идет из physics / NGO коллбеков в пределах одного кадра/физ. шага
                    if (entry.PlaysInFrame >= MaxPlaysPerFramePerKey)
                        return false;

                    entry.PlaysInFrame += 1;
                    entry.LastPlayTime = now;
                    Entries[key] = entry;
                    MaybeCleanup(frame, now);
                    return true;
                }

                // Example for a hit sound: it plays at 1.00 s and is requested again on the next
                // frame at 1.05 s. It is refused, because 0.05 is below 0.1. At 1.12 s it is
                // allowed. Refusals leave the entry untouched.
                if (now - entry.LastPlayTime < minInterval)
                    return false;

                entry.LastFrame = frame;
                entry.PlaysInFrame = 1;
                entry.LastPlayTime = now;
                Entries[key] = entry;
                MaybeCleanup(frame, now);
                return true;
            }

            Entries[key] = new Entry { LastPlayTime = now, LastFrame = frame, PlaysInFrame = 1 };
            MaybeCleanup(frame, now);
            return true;
        }

        private static void MaybeCleanup(int currentFrame, float now)
        {
            if (currentFrame - s_LastCleanupFrame < CleanupIntervalFrames)
                return;
            
            s_LastCleanupFrame = currentFrame;

            if (Entries.Count == 0)
                return;

            List<string> toRemove = null;
            // Keys are collected first and removed after the loop, because a Dictionary cannot be
            // modified while it is being enumerated.
            foreach (var kvp in Entries)
            {
                if (now - kvp.Value.LastPlayTime <= StaleEntryLifetimeSeconds)
                    continue;
                
                toRemove ??= new List<string>();
                toRemove.Add(kvp.Key);
            }

            if (toRemove == null)
                return;

            for (int i = 0; i < toRemove.Count; i++)
                Entries.Remove(toRemove[i]);
        }
    }
}
