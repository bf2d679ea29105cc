/*
 * Adapts delegates to ICommand. One class runs an Action, and the generic one runs an Action<T>
 * that receives the command parameter cast to T. An optional predicate is checked inside Execute,
 * and the action runs only when the predicate returns true. CanExecute returns true for any
 * parameter, and CanExecuteChanged is never raised here, so controls bound to these commands stay
 * enabled.
 */
using System;
using System.Windows.Input;

namespace NotifyAppBase
{
    // 无参数及返回值
    public class RelayCommand : ICommand
    {
        Action ExecuteMethod;
        Func<bool> CanExecuteMethod;
        public event EventHandler CanExecuteChanged;
        public RelayCommand(Action execute)
        {
            this.ExecuteMethod = execute;
        }
        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            this.ExecuteMethod = execute;
            this.CanExecuteMethod = canExecute;
        }
        public bool CanExecute(object parameter)
        {
            return true;
        }
        public void Execute(object parameter)
        {
            if (CanExecuteMethod == null)
            {
                this.ExecuteMethod?.Invoke();
            }
            else
            {
                bool bcanexec = this.CanExecuteMethod();
                if (bcanexec)
                {
                    this.ExecuteMethod?.Invoke();
                }
            }
        }
    }


    // 有传递参数但无返回值
    public class RelayCommand<T> : ICommand
    {
        Action<T> ExecuteMethod;
        Func<T, bool> CanExecuteMethod;
        public event EventHandler CanExecuteChanged;
        public RelayCommand(Action<T> execute)
        {
            this.ExecuteMethod = execute;
        }
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            this.ExecuteMethod = execute;
            this.CanExecuteMethod = canExecute;
        }
        public bool CanExecute(object parameter)
        {
            return true;
        }
        public void Execute(object parameter)
        {
            if (CanExecuteMethod == null)
            {
                // The cast throws InvalidCastException when the parameter is not a T, and a null
                // parameter throws when T is a value type.
                this.ExecuteMethod?.Invoke((T)parameter);
            }
            else
            {
                bool? bcanexec = this.CanExecuteMethod?.Invoke((T)parameter);
                // Because == binds tighter than ??, this reads as bcanexec ?? false, so a null
                // result counts as false.
                if (bcanexec ?? false == true)
                {
                    this.ExecuteMethod?.Invoke((T)parameter);
                }
            }
        }
    }
}
