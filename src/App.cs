/*
 * Registers every creatable type whose name ends in "Service" as a lazy singleton behind its
 * interfaces, then starts the app on DownloadViewModel.
 */
using Downloader.core.ViewModels;
using MvvmCross.IoC;
using MvvmCross.ViewModels;

namespace Downloader.core
{
    public class App : MvxApplication
    {
        public override void Initialize()
        {
            CreatableTypes()
              .EndingWith("Service")
              .AsInterfaces()
              .RegisterAsLazySingleton();

            RegisterAppStart<DownloadViewModel>();
        }
    }
}
