// Stand-in for the product's command library: MeldaRix.Client.Commands, on MvvmLight's commands.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MeldaRix.Client.Commands
{
    /// <summary>
    /// MvvmLight's RelayCommand, callable without a parameter; it keeps its delegates alive.
    /// </summary>
    public class RelayCommand : GalaSoft.MvvmLight.Command.RelayCommand
    {
        public RelayCommand(Action execute)
            : base(execute, true)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
            : base(execute, canExecute, true)
        {
        }

        public bool CanExecute()
        {
            return CanExecute(null);
        }

        public void Execute()
        {
            Execute(null);
        }
    }

    public class RelayCommand<T> : GalaSoft.MvvmLight.Command.RelayCommand<T>
    {
        public RelayCommand(Action<T> execute)
            : base(execute, true)
        {
        }
    }

    /// <summary>
    /// A command whose work is a task. While the task runs the command cannot run again.
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> execute;
        private readonly Func<bool> canExecute;
        private bool isExecuting;

        public AsyncRelayCommand(Func<Task> execute)
            : this(execute, null)
        {
        }

        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute()
        {
            return !isExecuting && (canExecute == null || canExecute());
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute();
        }

        public async void Execute()
        {
            await ExecuteAsync();
        }

        void ICommand.Execute(object parameter)
        {
            Execute();
        }

        public async Task ExecuteAsync()
        {
            if (!CanExecute())
            {
                return;
            }

            isExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                await execute();
            }
            finally
            {
                isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class AsyncRelayCommand<T> : ICommand
    {
        private readonly Func<T, Task> execute;
        private bool isExecuting;

        public AsyncRelayCommand(Func<T, Task> execute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return !isExecuting;
        }

        public async void Execute(object parameter)
        {
            if (isExecuting)
            {
                return;
            }

            isExecuting = true;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            try
            {
                await execute(parameter is T value ? value : default(T));
            }
            finally
            {
                isExecuting = false;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
