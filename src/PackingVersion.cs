namespace PRIRAVIO.Lineage1
{
    /// <summary>
    /// Packing.dll 을 통해 사용될 Version 정이 된 enum 클래스
    /// </summary>
    public enum PackingVersion
    {
        /// <summary>
        /// Values are explicit, so new versions must take new numbers.
        /// </summary>
        ORIGINAL_PACKING = 0,
        DIVISION_PACKING = 1,
    }
}
