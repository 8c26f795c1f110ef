// Stands in for Prism.Core: DelegateCommand and DelegateCommand<T>.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            // The event is raised on the calling thread here, whereas Prism's DelegateCommandBase
            // posts it to the SynchronizationContext captured when the command was created.
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        // Raises CanExecuteChanged whenever the owner of the expression's property reports a change to it.
        protected void ObserveProperty(LambdaExpression expression)
        {
            var member = (MemberExpression)expression.Body;
            var owner = Expression.Lambda(member.Expression).Compile().DynamicInvoke() as INotifyPropertyChanged;
            if (owner != null)
            {
                owner.PropertyChanged += (sender, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == member.Member.Name)
                    {
                        RaiseCanExecuteChanged();
                    }
                };
            }
        }

        bool ICommand.CanExecute(object parameter) => CanExecuteParameter(parameter);

        void ICommand.Execute(object parameter) => ExecuteParameter(parameter);

        protected abstract bool CanExecuteParameter(object parameter);

        protected abstract void ExecuteParameter(object parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action executeMethod;
        private Func<bool> canExecuteMethod;

        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true)
        {
        }

        /// <summary>
        /// Null delegates are accepted and only fail when the command runs, unlike Prism, whose
        /// constructor throws ArgumentNullException for a null execute or can-execute delegate.
        /// </summary>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        public void Execute() => executeMethod();

        public bool CanExecute() => canExecuteMethod();

        public DelegateCommand ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
        {
            canExecuteMethod = canExecuteExpression.Compile();
            ObserveProperty(canExecuteExpression);
            return this;
        }

        protected override bool CanExecuteParameter(object parameter) => CanExecute();

        protected override void ExecuteParameter(object parameter) => Execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> executeMethod;
        private Func<T, bool> canExecuteMethod = parameter => true;

        public DelegateCommand(Action<T> executeMethod)
        {
            this.executeMethod = executeMethod;
        }

        public void Execute(T parameter) => executeMethod(parameter);

        public bool CanExecute(T parameter) => canExecuteMethod(parameter);

        public DelegateCommand<T> ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
        {
            var canExecute = canExecuteExpression.Compile();
            canExecuteMethod = parameter => canExecute();
            ObserveProperty(canExecuteExpression);
            return this;
        }

        protected override bool CanExecuteParameter(object parameter) => CanExecute((T)parameter);

        protected override void ExecuteParameter(object parameter) => Execute((T)parameter);
    }
}
