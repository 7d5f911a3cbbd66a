// Stands in for MvvmCross: commands that run their delegates.
using System;
using System.Threading.Tasks;

namespace MvvmCross.Commands
{
    public interface IMvxCommand
    {
        void Execute();
    }

    public interface IMvxCommand<T>
    {
        void Execute(T parameter);
    }

    public interface IMvxAsyncCommand : IMvxCommand
    {
    }

    public interface IMvxAsyncCommand<T> : IMvxCommand<T>
    {
    }

    public class MvxCommand : IMvxCommand
    {
        private readonly Action _execute;

        public MvxCommand(Action execute)
        {
            _execute = execute;
        }

        public void Execute()
        {
            _execute();
        }
    }

    public class MvxCommand<T> : IMvxCommand<T>
    {
        private readonly Action<T> _execute;

        public MvxCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public void Execute(T parameter)
        {
            _execute(parameter);
        }
    }

    public class MvxAsyncCommand : IMvxAsyncCommand
    {
        private readonly Func<Task> _execute;

        public MvxAsyncCommand(Func<Task> execute)
        {
            _execute = execute;
        }

        public void Execute()
        {
            // The returned task is dropped here. MvvmCross's async command also tracks it, and by
            // default ignores a call made while an earlier one is still running.
            _execute();
        }
    }

    public class MvxAsyncCommand<T> : IMvxAsyncCommand<T>
    {
        private readonly Func<T, Task> _execute;

        public MvxAsyncCommand(Func<T, Task> execute)
        {
            _execute = execute;
        }

        public void Execute(T parameter)
        {
            _execute(parameter);
        }
    }
}
