// The start: a console example that does the part of the MvvmCross platform project, which is not here. It sets
// the app going, presents the view model that navigation shows, and stands for its view with one command a line
// from standard input.
using Downloader.core;
using Downloader.core.Models;
using Downloader.core.Services;
using Downloader.core.ViewModels;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Downloader.Example
{
    /// <summary>
    /// Stands in as the platform's presenter: Setup registers it, so navigation hands each shown
    /// view model to Show. Run turns one input line into view-model calls and returns the text to
    /// print.
    /// </summary>
    public class Program : IMvxViewPresenter
    {
        /// <summary>
        /// Set by Show when navigation presents the start view model. Run reads it for every list
        /// command, so Setup must have run first.
        /// </summary>
        public DownloadViewModel Downloads { get; private set; }

        /// <summary>
        /// Non-null while an edit view model is shown; Run then treats each line as an edit command
        /// until Close clears it.
        /// </summary>
        public EditDownloadViewModel Edit { get; private set; }

        public static Program Setup()
        {
            var program = new Program();
            // Registered before navigation is resolved, because MvxNavigationService's constructor
            // takes the presenter and the loader from the container.
            Mvx.IoCProvider.RegisterSingleton<IMvxViewPresenter>(program);
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMvxViewModelLoader, MvxViewModelLoader>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IMvxNavigationService, MvxNavigationService>();
            var app = new App();
            app.Initialize();
            // Wait blocks until navigation has initialized the start view model and called Show,
            // so Downloads is set when Setup returns.
            Mvx.IoCProvider.Resolve<IMvxNavigationService>().Navigate(app.AppStartViewModelType).Wait();
            return program;
        }

        /// <summary>
        /// Any view model that is not an edit view model is taken as the download list; another
        /// type would throw InvalidCastException.
        /// </summary>
        public void Show(IMvxViewModel viewModel)
        {
            if (viewModel is EditDownloadViewModel edit)
            {
                Edit = edit;
            }
            else
            {
                Downloads = (DownloadViewModel)viewModel;
            }
        }

        public void Close(IMvxViewModel viewModel)
        {
            // Whatever view model closes, only the edit slot is cleared, which puts Run back on
            // the list commands.
            Edit = null;
        }

        /// <summary>
        /// Runs until "quit" or the end of input; the view model then writes config.json.
        /// </summary>
        public static void Main()
        {
            Program program = Setup();
            string line;
            // ReadLine gives null at the end of input, which ends the loop like quit.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Console.WriteLine(program.Run(line.Trim()));
                }
                catch (Exception e)
                {
                    // A failing command, such as a bad index for start, prints its message and the
                    // loop goes on.
                    Console.WriteLine("错误: " + e.Message);
                }
            }
        }

        private string DescribeEdit()
        {
            DownloadInfo info = Edit.Downloadinfo;
            return $"编辑: {info.VideoName} | {info.SavePath} | {info.Key} | {string.Join("; ", info.Header ?? new string[0])}";
        }

        private string Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            string text = words.Length > 1 ? words[1].Trim() : string.Empty;
            if (Edit != null)
            {
                DownloadInfo info = Edit.Downloadinfo;
                switch (words[0])
                {
                    case "name": info.VideoName = text; break;
                    case "path": info.SavePath = text; break;
                    case "key": info.Key = text; break;
                    // Appends one line by building a new array, so header can be given several
                    // times.
                    case "header": info.Header = (info.Header ?? new string[0]).Concat(new[] { text }).ToArray(); break;
                    case "ok": Edit.OnSuccessCommand.Execute(); return "已保存";
                    case "cancel": Edit.OnCancelCommand.Execute(); return "已取消";
                    default: return "编辑命令: name, path, key, header, ok, cancel";
                }
                return DescribeEdit();
            }

            // These commands take the entry's index as text: "start 0" runs StartDownloadCommand
            // on DownloadServerList[0]. A missing or non-numeric index throws, and Main prints the
            // error.
            var entryCommands = new Dictionary<string, IMvxCommand<DownloadBase>>
            {
                { "start", Downloads.StartDownloadCommand },
                { "stop", Downloads.StopDownloadCommand },
                { "merge", Downloads.MergeVideoCommand },
                { "open", Downloads.OpenFileInDirectoryCommand },
                { "edit", Downloads.EditDownloadCommand },
                { "del", Downloads.DelDownloadCommand }
            };
            if (entryCommands.TryGetValue(words[0], out IMvxCommand<DownloadBase> command))
            {
                command.Execute(Downloads.DownloadServerList[int.Parse(text)]);
            }
            else
            {
                switch (words[0])
                {
                    case "url": Downloads.UrlText = text; break;
                    case "name": Downloads.VideoName = text; break;
                    case "path": Downloads.SavePath = text; break;
                    case "threads": Downloads.ThreadNum = int.Parse(text); break;
                    case "retry": Downloads.RetryNum = int.Parse(text); break;
                    case "add": Downloads.AddDownloadToList.Execute(); break;
                    case "init": Downloads.InitList(); break;
                    case "list": break;
                    default: return "命令: url, name, path, threads, retry, add, init, list, start, stop, merge, open, edit, del, quit";
                }
            }
            // A list command can lead navigation to show an edit view model, so the edit form is
            // printed instead of the list.
            if (Edit != null)
            {
                return DescribeEdit();
            }
            // One line per entry; for example, a Percent of 0.5 prints as "50%". The view model's
            // ResultString is the last line.
            return string.Join(Environment.NewLine, Downloads.DownloadServerList.Select((d, i) =>
                $"{i} {d.Downloadinfo.VideoName} {(DownloadThreadStatus)d.ThreadStatus} {d.CurSum}/{d.MediaCount} {d.Percent * 100:0}% {d.Status} {d.Downloadinfo.RequestUrl}")
                .Concat(new[] { Downloads.ResultString }));
        }
    }
}
