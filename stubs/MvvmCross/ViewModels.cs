// Stands in for MvvmCross: property change notification, view models, the application and the view-model loader.
using MvvmCross.IoC;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MvvmCross.ViewModels
{
    public abstract class MvxNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            // Raised on the calling thread here; MvvmCross by default raises PropertyChanged on
            // the UI thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }

    public class MvxObservableCollection<T> : ObservableCollection<T>
    {
    }

    public interface IMvxViewModel
    {
        Task Initialize();
    }

    public interface IMvxViewModelResult<TResult> : IMvxViewModel
    {
        TaskCompletionSource<TResult> CloseCompletionSource { get; set; }
    }

    public interface IMvxViewModel<TParameter, TResult> : IMvxViewModelResult<TResult>
    {
        void Prepare(TParameter parameter);
    }

    public abstract class MvxViewModel : MvxNotifyPropertyChanged, IMvxViewModel
    {
        public virtual Task Initialize()
        {
            return Task.CompletedTask;
        }
    }

    public abstract class MvxViewModel<TParameter, TResult> : MvxViewModel, IMvxViewModel<TParameter, TResult>
    {
        public TaskCompletionSource<TResult> CloseCompletionSource { get; set; }

        public abstract void Prepare(TParameter parameter);
    }

    public interface IMvxViewModelLoader
    {
        IMvxViewModel LoadViewModel(Type viewModelType);
    }

    public class MvxViewModelLoader : IMvxViewModelLoader
    {
        public IMvxViewModel LoadViewModel(Type viewModelType)
        {
            // Only constructs the view model. MvvmCross's loader also runs the view model's
            // lifecycle calls, which this stub leaves to navigation.
            return (IMvxViewModel)Mvx.IoCProvider.IoCConstruct(viewModelType);
        }
    }

    public abstract class MvxApplication
    {
        /// <summary>
        /// The view model that the platform shows first, set by RegisterAppStart.
        /// </summary>
        public Type AppStartViewModelType { get; private set; }

        public abstract void Initialize();

        protected IEnumerable<Type> CreatableTypes()
        {
            return GetType().Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.GetConstructors().Any());
        }

        protected void RegisterAppStart<TViewModel>() where TViewModel : IMvxViewModel
        {
            AppStartViewModelType = typeof(TViewModel);
        }
    }
}
