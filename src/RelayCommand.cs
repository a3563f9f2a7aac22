using System;
using System.Windows.Input;

namespace NortaRio
{
    /// <summary>
    /// A command that is always enabled and hands its parameter to an action.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> m_execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public RelayCommand(Action<T> execute)
        {
            m_execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            m_execute((T)parameter);
        }
    }
}
