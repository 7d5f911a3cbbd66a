/*
 * Declares an empty interface with no members.
 */
namespace Downloader.core.Services
{
    public interface IDownloadBase
    {
    }
}
