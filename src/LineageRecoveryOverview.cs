/*
 * Holds the recovery file count returned by GetRecoveryOverview.
 */
namespace PRIRAVIO.Lineage1
{
    public class LineageRecoveryOverview
    {
        public int RecoveryFileCount { get; set; }
    }
}
