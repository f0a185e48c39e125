using System.Collections.Generic;
using UnityEngine;

namespace TalleNo.App
{
    // 효과음. 여기에는 소리 장치가 없으므로 이 클래스는 오디오 출력의 대역이다: 무엇을 울렸는지 Played 에 적기만 한다.
    public static class Sfx
    {
        /// <summary>Every sound asked for, oldest first: a clip name, or "tone:note" for a synthesised note.</summary>
        public static readonly List<string> Played = new List<string>();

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

        static void Record(string what)
        {
            Played.Add(what);
            if (Played.Count > 500) Played.RemoveAt(0);
        }
    }
}
