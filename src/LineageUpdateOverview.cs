/*
 * Holds the download and packing file counts from GetUpdateOverview.
 */
namespace PRIRAVIO.Lineage1
{
    public class LineageUpdateOverview
    {
        public int DownloadFileCount { get; set; }
        public int PackingFileCount { get; set; }
    }
}
