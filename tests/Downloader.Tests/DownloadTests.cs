/*
 * Runs whole downloads against a local TestServer. Each test saves one entry in config.json
 * through ProgramTests.Start, starts it with two threads and polls its status. Segments are
 * AES-128 CBC encrypted under a fixed key, so a merged file equal to their plain bytes in order
 * shows that playlist parsing, key lookup, IV choice and segment order all worked.
 */
using Downloader.core.Models;
using Downloader.core.Services;
using Downloader.core.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Downloader.Tests
{
    public class DownloadTests : ProgramTests, IDisposable
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("0123456789abcdef");

        private readonly TestServer _server = new TestServer();

        /// <summary>
        /// Segment i is the letter a+i repeated 100+i times, so each has its own content and
        /// length, and a misordered merge cannot match.
        /// </summary>
        private readonly byte[][] _plain = Enumerable.Range(0, 4).Select(i => Encoding.ASCII.GetBytes(new string((char)('a' + i), 100 + i))).ToArray();

        public void Dispose()
        {
            _server.Dispose();
        }

        private static byte[] Encrypt(byte[] data, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                return aes.CreateEncryptor(Key, iv).TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Serves the media playlist and the segments, encrypted with the IV that each one is given.
        /// </summary>
        private void ServeMedia(string keyLine, Func<int, byte[]> iv)
        {
            // Media sequence 7, so segment i's sequence IV is built from 7+i.
            string playlist = "#EXTM3U\n#EXT-X-MEDIA-SEQUENCE:7\n" + keyLine + "\n";
            for (int i = 0; i < _plain.Length; i++)
            {
                playlist += "#EXTINF:1,\nseg" + i + ".ts\n";
                _server.Files["/media/seg" + i + ".ts"] = Encrypt(_plain[i], iv(i));
            }
            _server.Files["/media/index.m3u8"] = Encoding.UTF8.GetBytes(playlist);
        }

        private static DownloadBase StartEntry(DownloadViewModel downloads)
        {
            DownloadBase entry = downloads.DownloadServerList[0];
            // Two threads share the four segments.
            downloads.ThreadNum = 2;
            downloads.StartDownloadCommand.Execute(entry);
            return entry;
        }

        private DownloadViewModel StartWith(string path, string key = null)
        {
            return Start(new DownloadInfo { RequestUrl = _server.Url + path, VideoName = "video", SavePath = Dir, Key = key, Header = new[] { "X-Token: a:b" } }).Downloads;
        }

        private byte[] Merged()
        {
            return File.ReadAllBytes(Path.Combine(Dir, "video.ts"));
        }

        [Fact]
        public void DownloadsMasterPlaylistWithKeyUri()
        {
            byte[] iv = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            // Two variants; the first, media/index.m3u8, must be chosen, since other.m3u8 is not
            // served.
            _server.Files["/master.m3u8"] = Encoding.UTF8.GetBytes("#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1\nmedia/index.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=2\nother.m3u8\n");
            _server.Files["/key.bin"] = Key;
            // The IV attribute spells the bytes 0 to 15, the same IV that every segment was
            // encrypted with.
            ServeMedia("#EXT-X-KEY:METHOD=AES-128,URI=\"/key.bin\",IV=0x000102030405060708090a0b0c0d0e0f", i => iv);
            DownloadBase entry = StartEntry(StartWith("master.m3u8"));

            WaitFor(() => entry.ThreadStatus == (int)DownloadThreadStatus.enDownloadCurrentSliceFinished);

            Assert.Equal(_plain.SelectMany(b => b), Merged());
            Assert.Equal(4, entry.MediaCount);
            Assert.Equal(1.0, entry.Percent, 3);
            Assert.Equal("操作完成", entry.Status);
        }

        [Fact]
        public void UnreachablePlaylistLeavesEntryUnavailable()
        {
            // Nothing is served at this path, so reading the playlist fails.
            DownloadBase entry = StartEntry(StartWith("missing/index.m3u8"));

            WaitFor(() => entry.ThreadStatus == (int)DownloadThreadStatus.enDownloadUnavailable && entry.PlayingVisible);

            Assert.StartsWith("获取下载信息失败", entry.Status);
        }

        [Fact]
        public void StopPausesAndStartResumesWithSavedSegments()
        {
            // The entry's own key wins over the key URI, and with no IV the media sequence number is the IV.
            ServeMedia("#EXT-X-KEY:METHOD=AES-128,URI=\"/none.key\"", i => new byte[8].Concat(BitConverter.GetBytes((long)(7 + i)).Reverse()).ToArray());
            // The server holds back segment 2 until Release is set, so the run stops at three of
            // four segments and stays running.
            _server.HeldPath = "/media/seg2.ts";
            DownloadViewModel downloads = StartWith("media/index.m3u8", "0x30313233343536373839616263646566");
            DownloadBase entry = StartEntry(downloads);
            WaitFor(() => entry.CurSum == 3);

            // While the entry runs, merge and edit are refused with a message, and delete leaves
            // the list as it was.
            downloads.MergeVideoCommand.Execute(entry);
            Assert.Equal("状态 : 任务正在进行无法合并，请停止后再次尝试!", downloads.ResultString);
            downloads.EditDownloadCommand.Execute(entry);
            Assert.Equal("状态 : 任务正在进行无法编辑，请停止后再次尝试!", downloads.ResultString);
            downloads.DelDownloadCommand.Execute(entry);
            Assert.Single(downloads.DownloadServerList);

            downloads.StopDownloadCommand.Execute(entry);
            WaitFor(() => entry.ThreadStatus == (int)DownloadThreadStatus.enDownloadPause && entry.PlayingVisible);
            // After Stop, merging joins only the saved segments 0, 1 and 3.
            downloads.MergeVideoCommand.Execute(entry);
            Assert.Equal(_plain[0].Concat(_plain[1]).Concat(_plain[3]), Merged());

            // Segment 2 can now be served. The new Start fetches it and only counts the segments
            // already on disk.
            _server.Release.Set();
            downloads.StartDownloadCommand.Execute(entry);
            WaitFor(() => entry.ThreadStatus == (int)DownloadThreadStatus.enDownloadCurrentSliceFinished);

            Assert.Equal(_plain.SelectMany(b => b), Merged());
            // One request each for 0, 1 and 3 shows the restart took them from disk.
            Assert.All(new[] { 0, 1, 3 }, i => Assert.Equal(1, _server.Requests["/media/seg" + i + ".ts"]));
            // The entry's own key was used, so the key URI was never fetched.
            Assert.False(_server.Requests.ContainsKey("/none.key"));
        }
    }
}
