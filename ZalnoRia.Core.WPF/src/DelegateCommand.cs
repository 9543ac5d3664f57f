using System;
using System.Windows.Input;

namespace ZalnoRia.Core.WPF
{
    /// <summary>
    /// MVVM Command for Executing Anonymous method as delegates.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        #region Private Member Variables

        private readonly Action _execute; //Delegate for execute action
        private readonly Func<bool> _canExecute; //Delegate for CanExecute 

        #endregion Private Member Variables

        #region Constructors

        /// <summary>
        /// With no canExecute delegate, the command can always execute.
        /// </summary>
        public DelegateCommand(Action execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            // A null execute is rejected here, so Execute needs no null check. A null canExecute
            // is allowed and means always executable.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        #endregion Constructors

        #region ICommand Members

        /// <summary>
        /// Event to be notified when the Execution state changes
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Indicates whether the command can execute or not.
        /// This function executes the delegate function supplied in the constructor.
        /// If no delegate supplied then returns true.
        /// This return value can force the control to be disabled and cause
        /// the Execute method to never be called
        /// </summary>
        /// <returns>
        /// True indicates command can execute and false indicates inability to execute
        /// </returns>
        public bool CanExecute(object parameter)
        {
            // The command parameter is ignored both here and in Execute.
            return _canExecute == null ? true : _canExecute();
        }

        /// <summary>
        /// Function that executes the command delegate if supplied
        /// </summary>
        public void Execute(object parameter)
        {
            _execute();
        }

        /// <summary>
        /// Raises the CanExecuteChanged event
        /// </summary>
        public void OnCanExecuteChanged()
        {
            // Nothing raises this automatically. Call it whenever the canExecute result may have
            // changed, or bound controls keep their old enabled state.
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
