namespace PRIRAVIO.Lineage1
{
    /// <summary>
    /// Final outcome reported through FinishInfoCallback.
    /// </summary>
    public class FinishInfo
    {
        // 종료 상태
        public enum FinishState
        {
            INVALID,  // 선언되지 않은 값
            DONE,     // 정상 종료
            HALT,     // 강제 종료
            CANCELED, // 취소하여 종료
        }

        // 종료 상태
        public FinishState state { get; }

        public FinishInfo(FinishState _state)
        {
            state = _state;
        }
    }
}
