namespace TalleNo.App
{
    // 손맛(진동) 세기. 데스크톱에는 진동이 없어 화면을 흔들어 대신한다 (ChatWindowUI.Haptic).
    public enum HapticType { Big }
}
