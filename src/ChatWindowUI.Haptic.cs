/*
 * Shakes the whole UI root by a random offset every 16 ms, with the shake fading linearly to
 * nothing, then stops its own scheduled job.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI
    {
        // 진동 대신 화면 전체를 짧게 흔든다. Big: 6px, 0.35초.
        void Haptic(HapticType type)
        {
            if (_root == null) return;
            const float amp = 6f, dur = 0.35f;   // HapticType.Big
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = _root.schedule.Execute(() =>
            {
                float a = Time.realtimeSinceStartup - t0;
                // Zeroes the offset before pausing, so the screen never stays shifted, and also
                // stops once the root has left its panel.
                if (a >= dur || _root.panel == null) { _root.style.translate = new Translate(0, 0); job.Pause(); return; }
                float k = amp * (1f - a / dur);
                _root.style.translate = new Translate(Random.Range(-k, k), Random.Range(-k, k));
            }).Every(16);
        }
    }
}
