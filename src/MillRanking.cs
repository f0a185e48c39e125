using TalleNo.Core;

namespace TalleNo.App
{
    // 옵션 재설정 범위 이동(rerollShift)을 옵션 하나씩 되돌려 쓰는 도우미.
    // 감정 연출의 "한 번 더 재설정"이 누른 때의 값을 다시 넣을 때 쓴다.
    static class MillRanking
    {
        public static void SetRerollShift(GameState s, PickOption o, float v)
        {
            if (s == null || s.rerollShift == null || (int)o >= s.rerollShift.Length) return;
            s.rerollShift[(int)o] = v;
        }
    }
}
