using System;
using System.Collections.Generic;

namespace TalleNo.Net
{
    /// <summary>광석 복권 화면.</summary>
    [Serializable] public class LottoView
    {
        public int r;                   // 회차
        public string label;
        public long pot, carry;
        public int n;                   // 팔린 장수
        public long at;                 // 추첨 (유닉스초)
        public long drawAt;             // 추첨 (유닉스 ms)
        public long price;
        public int perWeek;
        public string[] mine;           // 산 번호 "1,2,3,4,5"
        public string[] ores;           // 번호별 광석 id (10개)
        public long p1, p2, p3;
        public float share2, share3;
        public LottoLast last;
    }
    /// <summary>지난 추첨 결과.</summary>
    [Serializable] public class LottoLast
    {
        public int r;
        public string label;
        public bool pending;
        public int[] win;
        public int bonus;
        public long[] per;              // 등수별 1인 상금
        public int[] win2, cnt;         // 등수별 당첨자 수
        public string[] names;
        public long carryNext;
        public string[] mine;
    }
    [Serializable] public class LottoMsg { public string ev; public LottoView v; }
    [Serializable] public class LottoRaceMsg
    {
        public string label;
        public long pot;
        public string[] mine;
        public LottoRace race;
        public LottoStage stage;
    }
    /// <summary>추첨 경주 기록 (rec = base64, 한 프레임 40바이트).</summary>
    [Serializable] public class LottoRace
    {
        public string rec;
        public int frames, fps;
        public int yOff;
        public int[] done;              // 공별 도착 프레임 (-1=못 옴)
        public int[] order;             // 도착 순서 — 앞 5개가 당첨, 6번째가 보너스
        public int[] broke;             // 벽돌별 깨진 프레임 (-1=안 깨짐)
    }
    [Serializable] public class LottoStage
    {
        public float w;
        public float r;                 // 공 반지름
        public float fin;               // 결승선 y
        public LottoSeg[] segs;
        public LottoWater[] water;
        public LottoSw[] sw;
        public LottoCart cart;
    }
    [Serializable] public class LottoSeg { public string k; public float a, b, c, d, r, v; }
    [Serializable] public class LottoWater { public float x1, y1, x2, y2; }
    [Serializable] public class LottoSw { public float cx, cy, len, amp, per; }
    [Serializable] public class LottoCart { public float x1, x2, cy, w, amp, dur; }

    /// <summary>복권 번호 고르기 (0~9 중 5개, 고른 순서대로).</summary>
    public static class LottoPick
    {
        public const int Count = 5;
        /// <summary>있으면 빼고, 없고 자리가 남으면 넣는다.</summary>
        public static List<int> Toggle(List<int> sel, int i)
        {
            var next = sel != null ? new List<int>(sel) : new List<int>();
            int at = next.IndexOf(i);
            if (at >= 0) next.RemoveAt(at);
            else if (next.Count < Count) next.Add(i);
            return next;
        }
        /// <summary>0..n-1 중 서로 다른 k개.</summary>
        public static List<int> Random(int n, int k, System.Random rng)
        {
            var pool = new List<int>();
            for (int i = 0; i < n; i++) pool.Add(i);
            var sel = new List<int>();
            while (sel.Count < k && pool.Count > 0)
            {
                int j = rng.Next(pool.Count);
                sel.Add(pool[j]);
                pool.RemoveAt(j);
            }
            return sel;
        }
        /// <summary>"3,0,7,1,9" — 서버와 복권 칸이 쓰는 꼴.</summary>
        public static string Join(List<int> sel) => sel == null ? "" : string.Join(",", sel);
    }
}
