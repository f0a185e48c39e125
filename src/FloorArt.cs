/*
 * Maps a floor number to a zone and loads that zone's texture from Resources, keeping one cached
 * result per zone so each zone is looked up only once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalleNo.App
{
    // 25층마다 다음 존으로 넘어가며, 40번째 존에서 멈춘다.
    public static class FloorArt
    {
        public const int PerZone = 25, Zones = 40;
        static readonly Dictionary<int, Texture2D> _cache = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Floors below 1 count as floor 1. Floor 26 gives 25/25+1 = 2, and floor 1001 gives 41,
        /// which is clamped to 40.
        /// </summary>
        public static int ZoneOf(int floor) => Mathf.Clamp((Mathf.Max(1, floor) - 1) / PerZone + 1, 1, Zones);

        public static Texture2D Zone(int z)
        {
            z = Mathf.Clamp(z, 1, Zones);
            if (_cache.TryGetValue(z, out var t)) return t;
            Texture2D tex = null;
            for (int i = z; i >= 1 && tex == null; i--) tex = Resources.Load<Texture2D>("floors/z" + i); // 없으면 아래 존으로 폴백
            // The result is cached even when no texture is found at any zone, so that zone is not
            // searched again.
            return _cache[z] = tex;
        }

        public static Texture2D Tex(int floor) => Zone(ZoneOf(floor));
    }
}
