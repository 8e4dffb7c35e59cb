// Stand-in for the commands and small helpers of Cirrious.MvvmCross vNext: IMvxCommand, MvxRelayCommand,
// MvxRelayCommand<T>, MvxAsyncDispatcher and MvxVisibilityConverter.
using System;
using System.Threading;
using System.Windows.Input;

namespace Cirrious.MvvmCross.Interfaces.Commands
{
    public interface IMvxCommand : ICommand
    {
    }
}

namespace Cirrious.MvvmCross.Commands
{
    using Cirrious.MvvmCross.Interfaces.Commands;

    public class MvxRelayCommand : IMvxCommand
    {
        private readonly Action _execute;

        public MvxRelayCommand(Action execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// This stub drops every handler and never raises the event, and CanExecute always returns
        /// true, whereas MvvmCross's relay command can take a canExecute check and report changes
        /// to it.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    public class MvxRelayCommand<T> : IMvxCommand
    {
        private readonly Action<T> _execute;

        public MvxRelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}

namespace Cirrious.MvvmCross.Core
{
    public static class MvxAsyncDispatcher
    {
        /// <summary>Runs the action on a thread-pool thread.</summary>
        public static void BeginAsync(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ => action());
        }
    }
}

namespace Cirrious.MvvmCross.Converters.Visibility
{
    /// <summary>The project only creates one (Converters.Visibility); nothing calls it.</summary>
    public class MvxVisibilityConverter
    {
    }
}
