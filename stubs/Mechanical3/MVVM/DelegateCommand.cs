// Stand-in for Mechanical3 (outside library, not served): Mechanical3.MVVM.DelegateCommand.
using System;
using System.Windows.Input;
using Mechanical3.Core;

namespace Mechanical3.MVVM
{
    /// <summary>
    /// An <see cref="ICommand"/> running a delegate; <see cref="CanExecute"/> asks the optional
    /// predicate (true without one).
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));

            this.execute = parameter => execute();
            if (canExecute != null)
                this.canExecute = parameter => canExecute();
        }

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }

        /// <summary>
        /// Tells listeners (such as bound buttons) to ask <see cref="CanExecute"/> again; on the UI
        /// thread (queued there) if <see cref="MechanicalApp"/> has one.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            var ui = MechanicalApp.UIThreadHandlerOrNull;
            if (ui != null && !ui.IsOnUIThread)
                ui.InvokeAsync(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
            else
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
