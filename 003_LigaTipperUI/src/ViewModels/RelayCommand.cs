/*
 * Wraps a delegate as a WPF command; its CanExecuteChanged subscriptions go to the command
 * manager's RequerySuggested event.
 */
using System.Windows.Input;

namespace LigaTipper.UI.ViewModels
{
    /// <summary>
    /// Führt eine Aktion mit dem Befehlsparameter aus; der Befehl ist immer ausführbar.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;

        public RelayCommand(Action<object?> execute)
        {
            // A null delegate fails here at construction instead of later, at the first Execute.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// The class never raises this event itself.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute(parameter);
    }
}
