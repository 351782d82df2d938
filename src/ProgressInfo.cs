namespace PRIRAVIO.Lineage1
{
    /// <summary>
    /// Snapshot passed to progress callbacks. For downloads, "current item" is one file in bytes,
    /// and "total items" is the file count.
    /// </summary>
    public class ProgressInfo
    {
        // 현재 항목 내 진행 위치
        public int currentOrderInCurrentItem { get; }
        // 현재 항목 전체 크기
        public int totalOrderInCurrentItem { get; }
        // 전체 항목 중 현재 위치
        public int currentOrderInTotalItems { get; }
        // 전체 항목 개수
        public int totalOrderInTotalItems { get; }
        // 알림 메세지
        public string message { get; }

        public ProgressInfo(int _currentOrderInCurrentItem, int _totalOrderInCurrentItem,
            int _currentOrderInTotalItems, int _totalOrderInTotalItems, string _message)
        {
            currentOrderInCurrentItem = _currentOrderInCurrentItem;
            totalOrderInCurrentItem = _totalOrderInCurrentItem;
            currentOrderInTotalItems = _currentOrderInTotalItems;
            totalOrderInTotalItems = _totalOrderInTotalItems;
            message = _message;
        }
    }
}
