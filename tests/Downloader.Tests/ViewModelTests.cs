/*
 * Drives the download view model through ProgramTests.Start, which returns a Program whose
 * Downloads and Edit view models are checked after each command. The tests cover loading a list
 * with repeated URLs dropped, a round trip through the example executable, adding with name
 * derivation and refusal reasons, and the sample list. They also cover deleting, editing with
 * cancel and confirm, and opening a file that was never merged.
 */
using Downloader.core.Models;
using Downloader.core.ViewModels;
using Downloader.Example;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Downloader.Tests
{
    public class ViewModelTests : ProgramTests
    {
        private const string Url = "https://host/a/b/index.m3u8";

        [Fact]
        public void StartLoadsSavedListDroppingRepeats()
        {
            // The third entry repeats the first URL, so only the first two remain, in their given
            // order.
            DownloadViewModel downloads = Start(
                new DownloadInfo { RequestUrl = Url, VideoName = "one" },
                new DownloadInfo { RequestUrl = "https://host/c/index.m3u8", VideoName = "two" },
                new DownloadInfo { RequestUrl = Url, VideoName = "again" }).Downloads;

            Assert.Equal(new[] { "one", "two" }, downloads.DownloadServerList.Select(d => d.Downloadinfo.VideoName));
        }

        [Fact]
        public void ListWrittenAtExitIsLoadedByNextStart()
        {
            // The example runs under mono with Dir as its working directory, so that Program.Setup
            // in this process can load the list the example wrote at exit.
            var startInfo = new ProcessStartInfo("mono", '"' + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloader.Example.exe") + '"')
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            using (Process example = Process.Start(startInfo))
            {
                example.StandardInput.WriteLine("url " + Url);
                example.StandardInput.WriteLine("name kept");
                example.StandardInput.WriteLine("add");
                // Closing stdin ends the command stream, and reading all output before WaitForExit
                // keeps a full output pipe from stalling the child.
                example.StandardInput.Close();
                example.StandardOutput.ReadToEnd();
                example.WaitForExit();
            }

            DownloadViewModel downloads = Program.Setup().Downloads;

            Assert.Equal("kept", Assert.Single(downloads.DownloadServerList).Downloadinfo.VideoName);
        }

        [Fact]
        public void AddNamesEntryAfterUrlFolderWhenNameIsEmpty()
        {
            DownloadViewModel downloads = Start().Downloads;
            // The surrounding spaces are dropped, as the RequestUrl check at the end shows, and a
            // successful add clears both inputs.
            downloads.UrlText = " " + Url + " ";
            downloads.VideoName = "named";
            downloads.AddDownloadToList.Execute();
            Assert.Equal(string.Empty, downloads.UrlText);
            Assert.Equal(string.Empty, downloads.VideoName);

            // With no name given, the entry is named after the folder that holds the file, here d,
            // and the query string does not affect the name.
            downloads.UrlText = "https://host/c/d/index.m3u8?t=1";
            downloads.AddDownloadToList.Execute();

            Assert.Equal(new[] { "named", "d" }, downloads.DownloadServerList.Select(d => d.Downloadinfo.VideoName));
            Assert.Equal(Url, downloads.DownloadServerList[0].Downloadinfo.RequestUrl);
        }

        [Theory]
        [InlineData(null, "请求地址不能为空")]
        [InlineData("not a url", "输入的请求地址不正确")]
        [InlineData("https://host/a/b/video.mp4", "不是正确的m3u8地址")]
        [InlineData(Url, "已经添加过相同的下载地址")]
        public void AddRefusesUrlWithReason(string url, string reason)
        {
            // The list starts with Url, so the last case is refused as a duplicate; every case
            // must leave that one entry and set ResultString to the status prefix plus the reason.
            DownloadViewModel downloads = Start(new DownloadInfo { RequestUrl = Url }).Downloads;
            downloads.UrlText = url;

            downloads.AddDownloadToList.Execute();

            Assert.Single(downloads.DownloadServerList);
            Assert.Equal("状态 : " + reason, downloads.ResultString);
        }

        [Fact]
        public void InitListAddsEverySample()
        {
            DownloadViewModel downloads = Start().Downloads;

            downloads.InitList();

            // Eleven is the number of samples InitList adds to an empty list, and it sets no
            // status message.
            Assert.Equal(11, downloads.DownloadServerList.Count);
            Assert.Null(downloads.ResultString);
        }

        [Fact]
        public void DelRemovesWaitingEntry()
        {
            DownloadViewModel downloads = Start(new DownloadInfo { RequestUrl = Url }).Downloads;

            downloads.DelDownloadCommand.Execute(downloads.DownloadServerList[0]);

            Assert.Empty(downloads.DownloadServerList);
        }

        [Fact]
        public void EditChangesEntryOnlyWhenConfirmed()
        {
            Program program = Start(new DownloadInfo { RequestUrl = Url, VideoName = "old", Header = new[] { "A: 1" } });
            var entry = program.Downloads.DownloadServerList[0];
            // Pause is set so the later check can show that a confirmed edit resets the status to
            // waiting.
            entry.ThreadStatus = (int)DownloadThreadStatus.enDownloadPause;

            program.Downloads.EditDownloadCommand.Execute(entry);
            program.Edit.Downloadinfo.VideoName = "cancelled";
            // Changing a header element, not just the name, checks that cancel also leaves the
            // entry's own header array untouched.
            program.Edit.Downloadinfo.Header[0] = "B: 2";
            program.Edit.OnCancelCommand.Execute();
            Assert.Null(program.Edit);
            Assert.Equal("old", entry.Downloadinfo.VideoName);
            Assert.Equal("A: 1", entry.Downloadinfo.Header[0]);

            program.Downloads.EditDownloadCommand.Execute(entry);
            program.Edit.Downloadinfo.VideoName = "new";
            program.Edit.OnSuccessCommand.Execute();

            Assert.Equal("new", entry.Downloadinfo.VideoName);
            Assert.Equal((int)DownloadThreadStatus.enDownloadWait, entry.ThreadStatus);
        }

        [Fact]
        public void OpenWithoutMergedFileSaysSo()
        {
            // SavePath points at the test directory, where no merged file exists, so opening
            // reports the missing-file status on the entry.
            DownloadViewModel downloads = Start(new DownloadInfo { RequestUrl = Url, SavePath = Dir }).Downloads;

            downloads.OpenFileInDirectoryCommand.Execute(downloads.DownloadServerList[0]);

            Assert.Equal("当前文件不存在 无法打开", downloads.DownloadServerList[0].Status);
        }
    }
}
