using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 엔진·BCL 형식에 붙여 쓰는 작은 도우미들.
    public static class Extensions
    {
        /// <summary>A float uniformly in [min, max).</summary>
        public static float NextFloat(this System.Random rnd, float min, float max) => min + (float)rnd.NextDouble() * (max - min);

        /// <summary>A style length of v whole pixels (rounded, so text is not placed between pixels).</summary>
        public static StyleLength ToPx(this float v) => new StyleLength(new Length(Mathf.Round(v), LengthUnit.Pixel));

        /// <summary>Moves the element from where it is to the end of newParent.</summary>
        public static void Reparent(this VisualElement e, VisualElement newParent)
        {
            e.RemoveFromHierarchy();
            newParent.Add(e);
        }
    }
}
