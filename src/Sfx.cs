using TalleNo.Platform;
using UnityEngine;

namespace TalleNo.App
{
    // 효과음. 소리를 내는 일은 운영체제 쪽(Desktop)에 맡긴다.
    public static class Sfx
    {
        /// <summary>Plays a named clip ("click", "crit", "boss_hit", ...).</summary>
        public static void Play(string clip)
        {
            if (string.IsNullOrEmpty(clip)) return;
            Record(clip);
        }

        /// <summary>A short bell, used on the confirm button.</summary>
        public static void Pling() => Tone(84, 0.6f, 0.25f);

        /// <summary>The i-th bell of a rising run: each step is a major third higher.</summary>
        public static void PlingRising(int i) => Tone(84 + 4 * Mathf.Max(0, i), 0.6f, 0.25f);

        /// <summary>A synthesised note: MIDI note number (69 = A4), volume 0–1, length in seconds.</summary>
        public static void Tone(int note, float volume, float seconds)
        {
            float hz = 440f * Mathf.Pow(2f, (note - 69) / 12f);
            Record("tone:" + note + " (" + hz.ToString("0") + " Hz, vol " + Mathf.Clamp01(volume).ToString("0.##") + ", " + seconds.ToString("0.##") + " s)");
        }

        static void Record(string what) => Desktop.Call("sound " + what);
    }
}
