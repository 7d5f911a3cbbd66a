namespace Downloader.core.Models
{
    /// <summary>
    /// DownloadViewModel compares these by order: a running entry is lowest, and merging, editing and removal
    /// need pause or higher.
    /// </summary>
    public enum DownloadThreadStatus
    {
        enDownloadStarted,
        enDownloadPause,
        enDownloadWait,
        enDownloadUnavailable,
        enDownloadCurrentSliceFinished
    }
}
