/*
 * Two ICommand implementations for WPF bindings: one runs a parameterless action, and the other
 * passes the binding parameter cast to T. Neither hooks CommandManager.RequerySuggested, so a
 * bound control re-reads CanExecute only when RaiseCanExecuteChanged is called. Both raise that
 * event through the shared RaiseOnDispatcher, which moves the call to the application's dispatcher
 * thread when needed.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ObveRio.Command
{
    /// <summary>
    /// ICommand over an Action; CanExecute is true unless a predicate says otherwise.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute) : this(execute, null)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // With no predicate the command can always run.
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            // Execute does not check CanExecute itself; WPF controls check it before invoking, but
            // a direct caller does not.
            _execute();
        }

        /// <summary>
        /// State machine triggers fire on worker threads, so the event is raised on the UI thread.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            RaiseOnDispatcher(this, CanExecuteChanged);
        }

        internal static void RaiseOnDispatcher(object sender, EventHandler handler)
        {
            if (handler == null)
            {
                return;
            }

            // Application.Current is null outside a WPF application, and then the handler runs on
            // the calling thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call and returns at once, so subscribers run later on the
                // UI thread, after the caller has moved on.
                dispatcher.BeginInvoke(new Action(() => handler(sender, EventArgs.Empty)));
            }
            else
            {
                handler(sender, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// ICommand over an Action taking the command parameter; a null parameter is passed as
    /// default(T).
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(Cast(parameter));
        }

        public void Execute(object parameter)
        {
            _execute(Cast(parameter));
        }

        public void RaiseCanExecuteChanged()
        {
            RelayCommand.RaiseOnDispatcher(this, CanExecuteChanged);
        }

        private static T Cast(object parameter)
        {
            // A parameter of the wrong type is treated like null. For example, the string "5"
            // given to a RelayCommand<int> becomes 0.
            return parameter is T value ? value : default(T);
        }
    }
}
