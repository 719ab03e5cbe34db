/*
 * Adapts a plain or task-returning delegate to WPF's `ICommand`. Each constructor fills only one
 * delegate, and `Execute` runs whichever one is set.
 */
using System;
using System.Windows.Input;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<System.Threading.Tasks.Task> _executeAsync;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public RelayCommand(Func<System.Threading.Tasks.Task> execute, Func<bool> canExecute = null)
        {
            _executeAsync = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are forwarded to `CommandManager.RequerySuggested`, so WPF re-queries
        /// `CanExecute` on its own and nothing here raises the event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => System.Windows.Input.CommandManager.RequerySuggested += value;
            remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        /// <summary>
        /// The parameter is ignored. Because the method is `async void`, an exception from the
        /// awaited task is not returned to the caller.
        /// </summary>
        public async void Execute(object parameter)
        {
            _execute?.Invoke();
            if (_executeAsync != null)
                await _executeAsync();
        }
    }
}
