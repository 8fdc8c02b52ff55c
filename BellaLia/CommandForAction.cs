/*
 * Wraps a plain Action as an ICommand for key bindings: CanExecute always returns true, and this
 * class never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace BellaLia
{
    public class CommandForAction : ICommand
    {
        Action mCommandAction;

        public CommandForAction(Action action)
        {
            mCommandAction = action;
        }
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            mCommandAction();
        }
    }
}
