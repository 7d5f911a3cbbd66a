/*
 * Downloads an HLS stream. GetDownloadInfo reads the playlist, following a master playlist to a
 * variant, and sets the segment URIs and any AES-128 key. DownloadCallBack then runs on each
 * download thread: it takes segment indexes from a counter shared under _lock, and saves each
 * segment as a numbered .ts file in the entry's folder, decrypted when there is a key. CheckSum
 * reports segments whose files are missing, and MergeVideoEx joins the files in number order into
 * one .ts file.
 */
using Downloader.core.Models;
using Downloader.core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Downloader.core.Services
{
    public class M3U8Download : DownloadBase
    {
        private readonly object _lock = new object();

        private List<Uri> _segments = new List<Uri>();

        /// <summary>
        /// Next index to hand out; it is reset on each read, so a restart walks every segment
        /// again.
        /// </summary>
        private int _nextSegment;

        private long _mediaSequence;

        /// <summary>
        /// A null _key means segments are saved as fetched; a null _iv means each segment takes its
        /// IV from SequenceIv.
        /// </summary>
        private byte[] _key;

        private byte[] _iv;

        public M3U8Download(DownloadInfo downloadinfo) : base(downloadinfo)
        {
            _extension = ".ts";
        }

        /// <summary>
        /// Reads the playlist, following a master playlist to its first variant, and the AES-128 key. Any failure
        /// leaves the entry unavailable, which Start then stops at.
        /// </summary>
        protected override async Task<bool> GetDownloadInfo(string url)
        {
            ThreadStatus = (int)DownloadThreadStatus.enDownloadStarted;
            ResetProgress();
            HidePlayVisible();
            try
            {
                CHttp http = CreateHttpInstance();
                Uri playlistUri = new Uri(url);
                string[] lines = await DownloadLines(http, playlistUri);
                // A master playlist is recognized by a STREAM-INF tag. The first non-comment line
                // after the first such tag is the variant, resolved against the master's URI:
                // /master.m3u8 with media/index.m3u8 gives /media/index.m3u8.
                int streamInf = Array.FindIndex(lines, l => l.StartsWith("#EXT-X-STREAM-INF"));
                if (streamInf >= 0)
                {
                    playlistUri = new Uri(playlistUri, lines.Skip(streamInf + 1).First(l => !l.StartsWith("#")));
                    lines = await DownloadLines(http, playlistUri);
                }

                // Every non-comment line is a segment URI, resolved against the media playlist:
                // seg0.ts under /media/index.m3u8 gives /media/seg0.ts.
                _segments = lines.Where(l => !l.StartsWith("#")).Select(l => new Uri(playlistUri, l)).ToList();
                if (_segments.Count == 0)
                {
                    throw new InvalidDataException("播放列表中没有分片");
                }
                _nextSegment = 0;
                string sequence = lines.FirstOrDefault(l => l.StartsWith("#EXT-X-MEDIA-SEQUENCE:"));
                _mediaSequence = sequence == null ? 0 : long.Parse(sequence.Substring(sequence.IndexOf(':') + 1));

                _key = null;
                _iv = null;
                string keyLine = lines.FirstOrDefault(l => l.StartsWith("#EXT-X-KEY:"));
                // Only the first EXT-X-KEY line counts, and only METHOD=AES-128 sets a key; with
                // any other method, segments are kept as fetched.
                if (keyLine != null && GetAttribute(keyLine, "METHOD") == "AES-128")
                {
                    // A hex key set on the entry wins, and the key URI is then never fetched;
                    // otherwise the URI is resolved against the playlist.
                    _key = string.IsNullOrEmpty(EncryptKey)
                        ? await http.DownloadM3U8TSAsync(new Uri(playlistUri, GetAttribute(keyLine, "URI"))) ?? throw new InvalidDataException("无法获取密钥")
                        : Crypto.StringToHex(EncryptKey);
                    string iv = GetAttribute(keyLine, "IV");
                    _iv = iv == null ? null : Crypto.StringToHex(iv);
                }

                SetMediaCount(_segments.Count);
                // The IOException goes to the catch below, so a folder that cannot be made leaves
                // the entry unavailable, like a failed request.
                if (!CreateDir())
                {
                    throw new IOException("无法创建文件夹 " + Path.Combine(SavePath, _destFileName));
                }
            }
            catch (Exception e)
            {
                PrintLog("获取下载信息失败 失败原因：" + e.Message);
                ThreadStatus = (int)DownloadThreadStatus.enDownloadUnavailable;
            }
            return true;
        }

        private static async Task<string[]> DownloadLines(CHttp http, Uri uri)
        {
            byte[] data = await http.DownloadM3U8TSAsync(uri) ?? throw new InvalidDataException("无法获取播放列表 " + uri);
            // Lines are split on CR and LF alike, trimmed, and blank ones are dropped, so CRLF
            // playlists read the same.
            return Encoding.UTF8.GetString(data).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        private static string GetAttribute(string line, string name)
        {
            // For the name URI in #EXT-X-KEY:METHOD=AES-128,URI="/key.bin" the group is /key.bin.
            // A value ends at a quote or comma, and an absent attribute gives null.
            Match match = Regex.Match(line, "[:,]" + name + "=\"?([^\",]*)");
            return match.Success ? match.Groups[1].Value : null;
        }

        private string SegmentPath(int index)
        {
            return Path.Combine(SavePath, _destFileName, index + ".ts");
        }

        /// <summary>
        /// Each thread takes the next segment until none is left. A segment already saved is only counted, so a
        /// Start after Stop resumes.
        /// </summary>
        protected override void DownloadCallBack()
        {
            CHttp http = CreateHttpInstance();
            while (true)
            {
                int index;
                // Each index is handed out once across all threads; a thread returns when none is
                // left.
                lock (_lock)
                {
                    if (_nextSegment >= _segments.Count)
                    {
                        return;
                    }
                    index = _nextSegment++;
                }

                string file = SegmentPath(index);
                bool done = File.Exists(file);
                // Up to retryCount tries. An exception or a null result only moves on to the next
                // try.
                for (int i = 0; i < retryCount && !done; i++)
                {
                    try
                    {
                        byte[] data = http.DownloadM3U8TSAsync(_segments[index]).Result;
                        if (data != null && _key != null)
                        {
                            // An IV from the playlist applies to every segment; without one, each
                            // segment gets its own from SequenceIv.
                            data = Crypto.AesDecrypt(data, _key, _iv ?? SequenceIv(index));
                        }
                        if (data != null)
                        {
                            // Written aside and then moved, so an aborted thread leaves no partial segment behind.
                            File.WriteAllBytes(file + ".part", data);
                            File.Move(file + ".part", file);
                            done = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // A segment that fails every try is logged and left uncounted, and CheckSum later
                // reports it missing.
                if (!done)
                {
                    PrintLog("分片 " + index + " 下载失败");
                    continue;
                }
                lock (_lock)
                {
                    ProgressSum();
                }
            }
        }

        /// <summary>
        /// With no IV attribute the IV is the segment's media sequence number as 16 big-endian bytes.
        /// </summary>
        private byte[] SequenceIv(int index)
        {
            byte[] iv = new byte[16];
            long sequence = _mediaSequence + index;
            // Writes the low byte of the sequence into the last position and works back to byte 8,
            // so the first 8 bytes stay zero. Sequence 7 and index 2 give 9, which is 15 zero
            // bytes then 0x09.
            for (int i = 15; i >= 8; i--)
            {
                iv[i] = (byte)sequence;
                sequence >>= 8;
            }
            return iv;
        }

        protected override void StopDownload()
        {
            ThreadStatus = (int)DownloadThreadStatus.enDownloadPause;
            base.StopDownload();
        }

        public override bool CheckSum()
        {
            // Checks every playlist segment for its file. With no segments read, nothing is
            // missing and the result is true.
            int missing = Enumerable.Range(0, _segments.Count).Count(i => !File.Exists(SegmentPath(i)));
            if (missing == 0)
            {
                return true;
            }
            PrintLog("还有 " + missing + " 个分片未下载，可以再次开始继续下载");
            ThreadStatus = (int)DownloadThreadStatus.enDownloadPause;
            return false;
        }

        /// <summary>
        /// Joins the saved segments in playlist order; MPEG-TS segments join by plain concatenation.
        /// </summary>
        public override bool MergeVideoEx(bool IsAutoRun = true)
        {
            try
            {
                // Sorted by number, not by name, so 10.ts comes after 9.ts. A .ts file whose name
                // is not a number throws, and the merge fails.
                string[] files = Directory.GetFiles(Path.Combine(SavePath, _destFileName), "*.ts")
                    .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).ToArray();
                // The merged file sits beside the segment folder and is overwritten each time; the
                // segment files stay.
                using (FileStream output = File.Create(Path.Combine(SavePath, _destFileName + _extension)))
                {
                    foreach (string file in files)
                    {
                        using (FileStream input = File.OpenRead(file))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
                if (!IsAutoRun)
                {
                    PrintLog("合并完成");
                }
                return true;
            }
            catch (Exception e)
            {
                PrintLog("合并失败 失败原因：" + e.Message);
                return false;
            }
        }
    }
}
