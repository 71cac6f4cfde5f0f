/*
 * ICommand whose behaviour comes from two delegates. Without CanExecuteCmd it can always execute,
 * without ExecuteCmd execution does nothing, and CanExecuteChanged is never raised here.
 */
using System;
using System.Windows.Input;

namespace RenlaVio.v2
{
    public class Command : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public Func<object, bool> CanExecuteCmd { get; set; }
        public Action<object> ExecuteCmd { get; set; }

        public bool CanExecute(object parameter)
        {
            return CanExecuteCmd == null || CanExecuteCmd(parameter);
        }

        public void Execute(object parameter)
        {
            ExecuteCmd?.Invoke(parameter);
        }
    }
}
