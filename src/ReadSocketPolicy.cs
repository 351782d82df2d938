namespace PRIRAVIO.Lineage1
{
    /// <summary>
    /// Decides whether a stalled read should wait and retry, or give up.
    /// </summary>
    public class ReadSocketPolicy
    {
        int m_suspendCount = 0;
        int m_continualSuspendCount = 0;

        public void Fail()
        {
            m_suspendCount++;
            m_continualSuspendCount++;
        }

        public bool IsWaiting(NetworkModule.DownloadMode currentState)
        {
            // The limit is ToSecond(5) / 5 = 300 / 5 = 60 consecutive failures. At 5 seconds per
            // wait, that allows about five minutes of retrying. States before COMPRESSION_METHOD,
            // where the file count has not arrived yet, never wait.
            if ((m_continualSuspendCount == ToSecond(5) / 5) || currentState < NetworkModule.DownloadMode.COMPRESSION_METHOD)
            {
                return false;
            }
            else
            {
                // This blocks the calling thread for 5000 ms.
                System.Threading.Thread.Sleep(ToMilisecond(5));

                return true;
            }
        }

        private int ToMilisecond(int second)
        {
            return second * 1000;
        }

        private int ToSecond(int minute)
        {
            return minute * 60;
        }
    }
}
