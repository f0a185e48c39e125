using System.Collections.Generic;
using TalleNo.Net;

namespace TalleNo.App
{
    // 강화 결과 한 번: 강화 화면이 다시 그려질 때 이 값으로 연출한다.
    public class EnhFx
    {
        public float at;              // 결과가 온 시각 (Time.realtimeSinceStartup)
        public int kind;              // 1 성공, 2 실패(유지), 3 하락, 4 방지권이 막음
        public bool jackpot;          // 최대치로 붙었나
        public int plusFrom = -1;     // 오르기/내리기 전 +N (-1 = 바뀌지 않음)
        public int opt = -1;          // 바뀐 옵션 (PickOption 값, -1 = 없음)
        public float gain;            // 옵션 변화량 (하락이면 음수)
        public string unit;
        public string text;           // 결과 한 줄
        public List<int> strip;       // 연타 결과 칸들 (1 성공, 2 실패, 3 하락, 4 보너스, 5 방지)
        public string summary;        // 연타 요약
        public EnhanceBonus bonus;    // 보너스 룰렛 (없으면 null)
        public bool bonusFired;       // 룰렛을 이미 돌렸나
    }
}
