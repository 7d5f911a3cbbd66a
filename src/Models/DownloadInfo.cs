/*
 * Holds the settings of one download: URL, video name, save folder, key and request header lines.
 * The copy constructor builds a new header array, so changing the copy's array leaves the source's
 * alone.
 */
using System.Linq;

namespace Downloader.core.Models
{
    public class DownloadInfo
    {
        public string RequestUrl { get; set; }

        public string VideoName { get; set; }

        public string SavePath { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// "Name: value" lines sent with every request.
        /// </summary>
        public string[] Header { get; set; }

        public DownloadInfo()
        {
        }

        public DownloadInfo(DownloadInfo downloadInfo)
        {
            RequestUrl = downloadInfo.RequestUrl;
            VideoName = downloadInfo.VideoName;
            SavePath = downloadInfo.SavePath;
            Key = downloadInfo.Key;
            Header = downloadInfo.Header?.ToArray();
        }
    }
}
