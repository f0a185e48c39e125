namespace TalleNo.App
{
    // 한 번에 다룰 수 있는 개수의 한도.
    public static class ItemLimits
    {
        /// <summary>거래소에 한 번에 올릴 수 있는 최대 개수.</summary>
        public const int Max = 9999;
    }
}
