using System;
using System.Windows.Input;

namespace BraviLin.Utils
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        public RelayCommand(Action<T> execute)
        : this(execute, null)
        { }

        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException("execute");
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // A parameter that is not yet bound is null and is asked about as default(T); any other
            // parameter that is not a T makes this cast throw.
            return _canExecute == null || _canExecute(parameter == null ? default : (T)parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                // Without a predicate the command can always run, so handlers are never attached
                // to RequerySuggested and no requery is raised.
                if (_canExecute != null)
                    CommandManager.RequerySuggested += value;
            }

            remove
            {
                if (_canExecute != null)
                    CommandManager.RequerySuggested -= value;
            }
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
