namespace TalleNo.App
{
    // 코드가 따로 알아보는 아이템 id.
    public static class ItemDefs
    {
        /// <summary>감정 돋보기: 사면 가방을 [전체] 탭으로 돌려 바로 보이게 한다.</summary>
        public const string Lens = "tk_lens";
    }
}
