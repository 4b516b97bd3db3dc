/*
 * Adapts an Action and an optional Func<bool> into a WPF ICommand. Both ignore the command
 * parameter, and the framework decides when to re-check whether the command is enabled.
 */
using System;
using System.Windows.Input;

namespace BraviLin.Utils { 
    /// <summary>
    /// A simple command that relays its functionality to other objects by invoking
    /// delegates. The default return value of the CanExecute method is 'true'.
    /// https://stackoverflow.com/questions/4280251/binding-a-button-event-to-view-model
    /// </summary>
    public class RelayCommand : ICommand {
        #region Fields

        readonly Action methodToExecute;
        readonly Func<bool> canExecuteEvaluator;

        #endregion // Fields


        #region Constructors
        public RelayCommand(Action methodToExecute, Func<bool> canExecuteEvaluator) {
            this.methodToExecute = methodToExecute;
            this.canExecuteEvaluator = canExecuteEvaluator;
        }

        /// <summary>
        /// Passing no evaluator leaves canExecuteEvaluator null, so the command is always enabled.
        /// </summary>
        public RelayCommand(Action methodToExecute) : this(methodToExecute, null) {
        }
        #endregion // Constructors

        #region ICommand Members

        /// <summary>
        /// Handlers are forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own triggers. Nothing here raises the event directly.
        /// </summary>
        public event EventHandler CanExecuteChanged {
            add {
                CommandManager.RequerySuggested += value;
            }

            remove {
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object parameter) {
            // Without an evaluator the result is true. Otherwise the delegate is evaluated on
            // every query.
            return canExecuteEvaluator == null ? true : canExecuteEvaluator.Invoke();
        }


        public void Execute(object parameter) {
            methodToExecute.Invoke();
        }
        #endregion // ICommand Members
    }
}
