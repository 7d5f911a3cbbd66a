// Stands in for MvvmCross: navigation that loads a view model, prepares and initializes it and hands it to the
// platform's presenter; a view model with a result completes its navigation when it is closed.
using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;

namespace MvvmCross.Navigation
{
    public interface IMvxViewPresenter
    {
        void Show(IMvxViewModel viewModel);

        void Close(IMvxViewModel viewModel);
    }

    public interface IMvxNavigationService
    {
        Task Navigate(Type viewModelType);

        Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter parameter) where TViewModel : IMvxViewModel<TParameter, TResult>;

        Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result);
    }

    public class MvxNavigationService : IMvxNavigationService
    {
        private readonly IMvxViewModelLoader _loader;
        private readonly IMvxViewPresenter _presenter;

        public MvxNavigationService(IMvxViewModelLoader loader, IMvxViewPresenter presenter)
        {
            _loader = loader;
            _presenter = presenter;
        }

        public async Task Navigate(Type viewModelType)
        {
            var viewModel = _loader.LoadViewModel(viewModelType);
            await viewModel.Initialize();
            _presenter.Show(viewModel);
        }

        public async Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter parameter) where TViewModel : IMvxViewModel<TParameter, TResult>
        {
            var viewModel = (TViewModel)_loader.LoadViewModel(typeof(TViewModel));
            viewModel.CloseCompletionSource = new TaskCompletionSource<TResult>();
            viewModel.Prepare(parameter);
            await viewModel.Initialize();
            _presenter.Show(viewModel);
            return await viewModel.CloseCompletionSource.Task;
        }

        public Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result)
        {
            // This stub always sets the result and returns true. MvvmCross sets it only when the
            // presenter's close succeeds, and returns that outcome.
            _presenter.Close(viewModel);
            viewModel.CloseCompletionSource?.TrySetResult(result);
            return Task.FromResult(true);
        }
    }
}
