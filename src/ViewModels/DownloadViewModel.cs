/*
 * View model for the main screen, holding the observable list of download tasks. At Initialize it
 * loads saved tasks from config.json in the working directory, and it writes them back on process
 * exit and on finalization. Each added URL must be absolute, its last path segment must end in
 * "m3u8", and it must not already be in the list; it is then wrapped in an M3U8Download. Start and
 * stop run on background tasks, while merge, edit and delete are gated by comparing a task's
 * ThreadStatus with enum values. Editing navigates to EditDownloadViewModel and waits for a
 * DownloadInfo result.
 */
using Downloader.core.Models;
using Downloader.core.Services;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Downloader.core.ViewModels
{
    public class DownloadViewModel : MvxViewModel
    {
        private readonly string configPath;
        private readonly IMvxNavigationService _navigationService;

        public DownloadViewModel(IMvxNavigationService navigationService)
        {
            DownloadServerList = new MvxObservableCollection<DownloadBase>();
            _navigationService = navigationService;
            // Resolved once from the working directory at construction, so later directory changes
            // do not move the file.
            configPath = Path.Combine(Directory.GetCurrentDirectory(), "config.json");
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => OperatorJsonData(false);
        }


		/// <summary>
		/// The list is written to config.json when the process exits and again when this object is
		/// finalized.
		/// </summary>
		~DownloadViewModel()
		{
            OperatorJsonData(false);
		}

		public override async Task Initialize()
        {
            await base.Initialize();
            OperatorJsonData(true);
        }

        private void OperatorJsonData(bool IsRead)
        {
            if (IsRead)
            {
                if (File.Exists(configPath))
                {
                    // Each saved entry goes through AddToListCore, so entries that fail URL
                    // validation or repeat an earlier URL are dropped on load.
                    DownloadInfo[] downloadInfos = JsonConvert.DeserializeObject<DownloadInfo[]>(File.ReadAllText(configPath));
                    foreach (var info in downloadInfos)
                    {
                        AddToListCore(info);
                    }
                }
            }
            else
            {
                // Only each task's Downloadinfo is saved. Progress and status are not kept, so
                // after a restart every task begins again in the wait state.
                File.WriteAllText(configPath, JsonConvert.SerializeObject(DownloadServerList.Select(d=>d.Downloadinfo).ToList(),Formatting.Indented));
            }
        }

        private string _urlText;
        public string UrlText
        {
            // 必需的get和set访问器
            get { return _urlText; }
            set { SetProperty(ref _urlText, value); }
            // SetProperty方法将会通知UI当UrlText变化了，所以UI就会相应的更新
        }

        private string _videoName;
        public string VideoName
        {
            // 必需的get和set访问器
            get { return _videoName; }
            set { SetProperty(ref _videoName, value); }
        }

        /// <summary>
        /// Uses Windows separators, and the trailing backslash makes this a folder into which tasks
        /// place their own subfolders.
        /// </summary>
        private string _savePath = Directory.GetCurrentDirectory() + "\\tmp\\";
        public string SavePath
        {
            // 必需的get和set访问器
            get { return _savePath; }
            set { SetProperty(ref _savePath, value); }
        }

        
        private MvxObservableCollection<DownloadBase> _downloadServerList;

        public MvxObservableCollection<DownloadBase> DownloadServerList
        {
            // 必需的get和set访问器
            get { return _downloadServerList; }
            set { SetProperty(ref _downloadServerList, value); }
        }

        private int _retryNum = 5;
        public int RetryNum
        {
            // 必需的get和set访问器
            get { return _retryNum; }
            set { SetProperty(ref _retryNum, value); }
        }

        private string _resultString;

        public string ResultString
        {
            // 必需的get和set访问器
            get { return _resultString; }
            set { SetProperty(ref _resultString, value); }
        }

        private int _threadnum = 5;
        public int ThreadNum
        {
            // 必需的get和set访问器
            get { return _threadnum; }
            set { SetProperty(ref _threadnum, value); }
        }

        public IMvxCommand AddDownloadToList =>
            new MvxCommand(AddToList);

        public IMvxAsyncCommand<DownloadBase> EditDownloadCommand
        {
            get { return new MvxAsyncCommand<DownloadBase>(e => EditDownload(e)); }
        }

        public IMvxCommand<DownloadBase> DelDownloadCommand
        {
            get { return new MvxCommand<DownloadBase>(down => { DelFromList(down); }); }
        }

        public IMvxCommand<DownloadBase> StopDownloadCommand
        {
            get { return new MvxCommand<DownloadBase>(down => { StopDownload(down); }); }
        }
        public IMvxCommand<DownloadBase> StartDownloadCommand
        {
            get { return new MvxCommand<DownloadBase>(down => { StartDownload(down); }); }
        }

        public IMvxCommand<DownloadBase> MergeVideoCommand
        {
            get { return new MvxCommand<DownloadBase>(down => { MergeVideo(down); }); }
        }
        public IMvxCommand<DownloadBase> OpenFileInDirectoryCommand
        {
            get { return new MvxCommand<DownloadBase>(down => { OpenFileInDirectory(down); }); }
        }

        public void MergeVideo(DownloadBase downloader)
        {
            // Merging is allowed only when the status is numerically at or above enDownloadPause.
            // It passes false as IsAutoRun, and a null downloader falls through to the message.
            if(downloader!=null && downloader.ThreadStatus >= (int)DownloadThreadStatus.enDownloadPause)
            {
                downloader.MergeVideoEx(false);
            }
            else
            {
                Printlog("任务正在进行无法合并，请停止后再次尝试!");
            }
        }

        public void OpenFileInDirectory(DownloadBase downloader)
        {
            downloader?.OpenFileInDirectory();
        }

        private void DownloadCore(DownloadBase downloader)
        {
            // Starts only from the wait or pause state. Start blocks this thread until the
            // download, check and merge are done.
            if (downloader != null && downloader.ThreadStatus == (int)DownloadThreadStatus.enDownloadWait
                || (downloader != null && downloader.ThreadStatus == (int)DownloadThreadStatus.enDownloadPause))
                downloader.Start(ThreadNum, RetryNum);
        }

        public void StopDownload(DownloadBase downloader)
        {
            // A task that is already paused is skipped. Stop joins the worker threads, so it runs
            // on a pool task to keep the caller free.
            if (downloader.ThreadStatus != (int)DownloadThreadStatus.enDownloadPause)
                Task.Factory.StartNew(() => {
                    downloader.Stop();
                });
        }

        public void StartDownload(DownloadBase downloader)
        {
            // LongRunning because DownloadCore blocks for the whole download.
            Task.Factory.StartNew(() => DownloadCore(downloader), TaskCreationOptions.LongRunning);
        }

        public async Task EditDownload(DownloadBase downloader)
        {
            // Editing requires a stopped status. The dialog returns null on cancel. An accepted
            // result replaces Downloadinfo and resets the status to wait so the task can be
            // started again.
            if (downloader.ThreadStatus >= (int)DownloadThreadStatus.enDownloadPause)
            {
                DownloadInfo downloadinfo = await _navigationService.Navigate<EditDownloadViewModel, DownloadInfo, DownloadInfo>(downloader.Downloadinfo);
                if (downloadinfo!=null)
                {
                    downloader.Downloadinfo = downloadinfo;
                    downloader.ThreadStatus = (int)DownloadThreadStatus.enDownloadWait;
                }
            }
            else
            {
                Printlog("任务正在进行无法编辑，请停止后再次尝试!");
            }
        }

        public void DelFromList(DownloadBase downloader)
        {
            // Only tasks whose status is above enDownloadStarted can be removed.
            if (downloader.ThreadStatus > (int)DownloadThreadStatus.enDownloadStarted)
            {
                DownloadServerList.Remove(downloader);
            }
        }

        private void Printlog(string str)
        {
            ResultString = "状态 : " + str;
        }

        private bool CheckUrl(string url)
        {
            if (url == null)
            {
                Printlog("请求地址不能为空");
                return false;
            }
            url = url.Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                Printlog("输入的请求地址不正确");
                return false;
            }

            // Segments exclude the query string, so a path ending in "/index.m3u8" passes even
            // when parameters follow it.
            if (!uri.Segments.Last().EndsWith("m3u8"))
            {
                Printlog("不是正确的m3u8地址");
                return false;
            }

            // The stored RequestUrl is already trimmed and url was trimmed above, so surrounding
            // spaces cannot make a duplicate slip through.
            if(DownloadServerList.FirstOrDefault(l => l.Downloadinfo.RequestUrl == url) != null)
            {
                Printlog("已经添加过相同的下载地址");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the second-to-last path segment with slashes trimmed: "/a/b/index.m3u8" has the
        /// segments "/", "a/", "b/", "index.m3u8", which gives "b".
        /// </summary>
        private string SplitUrl(string url)
        {
            Uri uri = new Uri(url);
            // A URL with only one path segment has only the root "/" before it, so the name is empty.
            return uri.Segments.Take(uri.Segments.Length-1).Last().Trim('/');
        }
        public void AddToList()
        {
            // Manual entries carry no headers or key. The inputs are cleared even when validation
            // rejects the URL.
            AddToListCore(UrlText, VideoName, null, SavePath, null);
            UrlText = string.Empty;
            VideoName = string.Empty;
        }

        private void AddToListCore(DownloadInfo downloadInfo)
        {
            AddToListCore(downloadInfo.RequestUrl, downloadInfo.VideoName,downloadInfo.Header, downloadInfo.SavePath, downloadInfo.Key);
        }

        private void AddToListCore(string url, string videoname, string[] headerList, string savepath, string key)
        {
            if (!CheckUrl(url))
            {
                return;
            }
            // An empty name falls back to the folder name taken from the URL, and a null save path
            // falls back to the same tmp folder as the default.
            DownloadBase down = new M3U8Download(new DownloadInfo { 
                VideoName = string.IsNullOrEmpty(videoname) ? SplitUrl(url) : videoname,
                RequestUrl = url.Trim(),
                Header = headerList,
                SavePath = savepath ?? Directory.GetCurrentDirectory() + "\\tmp\\",
                Key = key
            });
            _downloadServerList.Add(down);
        }

        public void InitList()
        {
            // Adds a fixed set of sample URLs through the normal validation path using the current
            // SavePath.
            string[] urllist = new string[]
            {
                "https://YOUR_APP_ID.vod2.myqcloud.com/9764a7a5vodtransgzpYOUR_APP_ID/f4edda225285890802067340820/drm/v.f230.m3u8",
                "https://service.sanjieke.cn/video/master/1673668.m3u8?user_id=YOUR_USER_ID&class_id=3003359&time=1610801735&nonce=202349&token=YOUR_TOKEN",
                "https://good.jieshuo-okzy.com/20201231/9024_b5d80d38/index.m3u8",
                "https://tudou.com-v-tudou.com/20180805/14552_8e68acc6/index.m3u8",
                "https://tudou.com-v-tudou.com/20180812/14889_595f23a4/index.m3u8",
                "https://tudou.com-v-tudou.com/20180819/15203_87ad962e/index.m3u8",
                "https://tudou.com-v-tudou.com/20180826/15521_95ea441a/index.m3u8",
                "https://tudou.com-v-tudou.com/20180902/15842_043c783b/index.m3u8",
                "https://tudou.com-v-tudou.com/20180909/16123_b1395b75/index.m3u8",
                "https://tudou.com-v-tudou.com/20180916/16443_b68f0f89/index.m3u8",
                "https://tudou.com-v-tudou.com/20180923/16774_e716e497/index.m3u8"
            };
            foreach (var url in urllist)
            {
                AddToListCore(url, null, null, SavePath, null);
            }
        }
    }
}
