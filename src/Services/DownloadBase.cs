/*
 * Abstract base for one download task that the UI binds to directly. It holds the status text,
 * progress and visibility properties, and it wraps their updates in delegates that subclasses call
 * from worker threads. Start runs a fixed order of steps: the subclass's GetDownloadInfo, then a
 * set of threads that each run DownloadCallBack, then CheckSum and MergeVideoEx. Any failed step
 * shows the play button again and stops there. ThreadStatus is shared with DownloadViewModel,
 * which reads it to decide whether start, stop, merge, edit or delete is allowed. Assigning
 * Downloadinfo refreshes the file name, save path, key and HTTP factory that the later steps read.
 */
using Downloader.core.Models;
using Downloader.core.Utils;
using MvvmCross.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Downloader.core.Services
{
    public abstract class DownloadBase : MvxNotifyPropertyChanged, IDownloadBase
    {
        protected readonly Action<string> PrintLog;

        protected readonly Action<int> SetMediaCount;

        protected readonly Action ProgressSum;

        protected readonly Action ShowPlayVisible;

        protected readonly Action HidePlayVisible;
        protected readonly Action ResetProgress;

        /// <summary>
        /// Subclasses call this to get a CHttp. It is replaced by a header-adding factory when
        /// Downloadinfo has a Header; otherwise the constructor falls back to a plain CHttp.
        /// </summary>
        protected Func<CHttp> CreateHttpInstance;

        protected Thread[] _thread;

        protected string _destFileName;

        protected string RequestUrl;

        protected string _extension;

        protected int retryCount;

        protected int Threadnum;

        protected string SavePath;

        protected string EncryptKey;

        /// <summary>
        /// Holds a DownloadThreadStatus value as an int. It is public so the view model can compare
        /// it against enum values.
        /// </summary>
        public int ThreadStatus;

        private DownloadInfo _downloadInfo;

        protected abstract Task<bool> GetDownloadInfo(string url);

        protected abstract void DownloadCallBack();

        public abstract bool MergeVideoEx(bool IsAutoRun = true);
        public abstract bool CheckSum();

        public DownloadInfo Downloadinfo
        {
            get { return _downloadInfo; }
            // The value must not be null, since every line below dereferences it. The ?. trims
            // leave a null VideoName, SavePath or Key as null. A null Header leaves whatever
            // factory is already set.
            set {
                SetProperty(ref _downloadInfo, value);
                _destFileName = value.VideoName?.Trim();
                SavePath = value.SavePath?.Trim();
                EncryptKey = value.Key?.Trim();
                if (value.Header!=null)
                {
                    // The lambda captures this DownloadInfo, so every CHttp created later receives
                    // the same header list.
                    CreateHttpInstance = () => {
                        var http = new CHttp();
                        http.AddHeader(value.Header);
                        return http;
                    };
                }
            }
        }


        private string _status = string.Empty;
        public string Status
        {
            // 必需的get和set访问器
            get { return _status; }
            set { SetProperty(ref _status, value); }
        }

        private bool _textblockVisible = true;
        public bool TextblockVisible
        {
			get { return _textblockVisible; }
			set { SetProperty(ref _textblockVisible, value); }
		}

        private int _mediaCount;

        public int MediaCount
        {
            get { return _mediaCount; }
            set { SetProperty(ref _mediaCount, value); }
        }
        private int _curSum;

        public int CurSum
        {
            get { return _curSum; }
            set { SetProperty(ref _curSum, value); }
        }

        private double _percent;

        public double Percent
        {
            get { return _percent; }
            set { SetProperty(ref _percent, value); }
        }

        private bool _playingVisible = true;
		public bool PlayingVisible
		{
			get { return _playingVisible; }
			set { SetProperty(ref _playingVisible, value); }
		}

		public DownloadBase(DownloadInfo downloadinfo)
        {
            // Assigned first so that a header factory is installed before the default at the end
            // of the constructor, which only fills CreateHttpInstance when it is still null.
            Downloadinfo = downloadinfo;
			SetMediaCount = (count) =>
			{
				MediaCount = count;
			};

			PrintLog = (str) =>
            {
				if (!TextblockVisible)
                    TextblockVisible = true;
                Status=str;
            };

			// Each finished piece hides the status text and bumps CurSum. Percent is a fraction
			// from 0 to 1: CurSum 3 of MediaCount 12 gives 0.25. With MediaCount still 0, the
			// float division yields infinity rather than throwing.
			ProgressSum = () =>
            {
                if (TextblockVisible)
                    TextblockVisible = false;

                CurSum++;
                Percent = (float)CurSum/MediaCount;
            };

            ShowPlayVisible = () =>
            {
                if (!PlayingVisible)
                    PlayingVisible = true;
            };

            HidePlayVisible = () =>
            {
                if (PlayingVisible)
                    PlayingVisible = false;
    		};

            ResetProgress = () =>
            {
                Percent = 0;
                CurSum = 0;
            };

            CreateHttpInstance = CreateHttpInstance ?? (() => new CHttp());
            RequestUrl = downloadinfo.RequestUrl;
            // A new task starts in the wait state, which is one of the two states
            // DownloadViewModel.DownloadCore accepts for starting.
            ThreadStatus = (int)DownloadThreadStatus.enDownloadWait;
        }

        /// <summary>
        /// 开始全新下载
        /// </summary>
        protected virtual void StartDownload(int downloadnum)
        {
            // Every thread runs the same DownloadCallBack, so the subclass must share out the work
            // itself. The Join loop blocks the caller until all threads end. Threadnum is kept for
            // StopDownload.
            _thread = new Thread[downloadnum];
            Threadnum = downloadnum;
            for (int i = 0; i < downloadnum; i++)
            {
                _thread[i] = new Thread(new ThreadStart(DownloadCallBack));
                _thread[i].Start();
            }
            for (int i = 0; i < downloadnum; i++)
                _thread[i].Join();
        }

        public void Start(int threadnum, int RetryNum)
        {
            // Resets the status to wait before the run. The .Result blocks this thread until the
            // download information has been fetched.
            ThreadStatus = (int)DownloadThreadStatus.enDownloadWait;
            retryCount = RetryNum;
            //先获取下载的信息才能进入下边的步骤
            if (!GetDownloadInfo(RequestUrl).Result)
            {
                return;
            }
            // GetDownloadInfo or a concurrent Stop can leave the status at pause or unavailable,
            // in which case no threads are started.
            if (ThreadStatus == (int)DownloadThreadStatus.enDownloadPause || ThreadStatus==(int)DownloadThreadStatus.enDownloadUnavailable)
            {
                ShowPlayVisible();
                return;
            }

            // Returns only after all threads have joined, so CheckSum and MergeVideoEx then see
            // the finished pieces.
            StartDownload(threadnum);

            // 当分片下载完成后，检查源文件的分片数量和他本地的文件是否一致
            if (!CheckSum())
            {
                ShowPlayVisible();
                return;
            }

            if (!MergeVideoEx())
            {
                ShowPlayVisible();
                return;
            }
            //将该任务是否已下载完成的标记设置为true
            AllFinish();
        }

        protected virtual void StopDownload()
        {
            // Aborts every thread first and then joins them all. If StartDownload has never run,
            // Threadnum is 0 and nothing happens.
            for (int i = 0; i < Threadnum; i++)
            {
                _thread[i]?.Abort();
            }
            for (int i = 0; i < Threadnum; i++)
            {
                _thread[i]?.Join();
            }
        }

        public void Stop()
        {
            StopDownload();
        }

		public void OpenFileInDirectory()
		{
			try
			{
				// The file is expected at SavePath plus the video name plus _extension. Explorer's
				// /select argument opens the folder with that file highlighted. Any exception is
				// swallowed.
				var fullPath = Path.Combine(SavePath, _destFileName + _extension);
                if (File.Exists(fullPath))
                {
                    Process.Start("explorer", $"/select, \"{fullPath}\"");
                }
                else
                {
                    PrintLog("当前文件不存在 无法打开");
                }
			}
			catch (Exception)
            {
			}
		}

        protected virtual void AllFinish()
        {
            ShowPlayVisible();
            // Marks the task finished. The view model's "greater or equal to pause" checks then
            // allow merge and edit.
            ThreadStatus = (int)DownloadThreadStatus.enDownloadCurrentSliceFinished;
            PrintLog("操作完成");
        }

        protected virtual bool CreateDir()
        {
            // An empty name returns false. Otherwise a folder named after the video is created
            // under SavePath, e.g. SavePath "C:\tmp\" and name "ep1" give "C:\tmp\ep1". An
            // existing folder also counts as success.
            if (_destFileName.Length <= 0)
                return false;
            try
            {
                var dir_path = Path.Combine(SavePath, _destFileName);
                if (!Directory.Exists(dir_path))
                {
                    Directory.CreateDirectory(dir_path);
                }
                return true;
            }
            catch (Exception e)
            {
                PrintLog("创建文件失败 失败原因：" + e.Message + " ");
                return false;
            }
        }
    }
}
