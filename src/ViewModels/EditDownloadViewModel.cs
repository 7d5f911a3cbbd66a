/*
 * Edit dialog that takes one DownloadInfo and returns one. Prepare stores a new DownloadInfo built
 * from the incoming one, so bound edits touch a separate object until confirmed. Success closes
 * with that object, and cancel closes with null, which DownloadViewModel.EditDownload treats as no
 * change.
 */
using Downloader.core.Models;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;

namespace Downloader.core.ViewModels
{
    public class EditDownloadViewModel : MvxViewModel<DownloadInfo,DownloadInfo>
    {
        private readonly IMvxNavigationService _navigationService;


        public IMvxAsyncCommand OnSuccessCommand
        {
            get
            {
                return new MvxAsyncCommand(OnSuccess);
            }
        }

        public IMvxAsyncCommand OnCancelCommand
        {
            get { 
                return new MvxAsyncCommand(OnCancel);
            }
        }

        public EditDownloadViewModel(IMvxNavigationService navigationService,IMvxViewModelLoader mvxViewModelLoader)
        {
            _navigationService = navigationService;
        }

        public override void Prepare(DownloadInfo parameter)
        {
            Downloadinfo = new DownloadInfo(parameter);
        }

        public DownloadInfo Downloadinfo { get; set; }

        public async Task OnSuccess()
        {
            await _navigationService.Close(this, Downloadinfo);
        }

        public async Task OnCancel()
        {
            await _navigationService.Close<DownloadInfo>(this, null);
        }
    }
}
