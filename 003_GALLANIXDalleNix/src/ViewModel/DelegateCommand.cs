/*
 * Wraps a parameterless action as an ICommand that can always execute and ignores the command
 * parameter.
 */
using System;
using System.Windows.Input;

namespace GALLANIX.DalleNix.ViewModel;

public class DelegateCommand : ICommand
{
    private Action _executeMethod;

    public DelegateCommand(Action executeMethod)
    {
        _executeMethod = executeMethod;
    }

    public bool CanExecute(object parameter)
    {
        return true;
    }

    public event EventHandler CanExecuteChanged;

    public void Execute(object parameter)
    {
        // Throws NullReferenceException if the command was constructed with a null action.
        _executeMethod();
    }
}
