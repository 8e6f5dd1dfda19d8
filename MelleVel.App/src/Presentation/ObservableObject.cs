/*
 * Gives view models change notification and delegate-backed commands. SetProperty stores a value
 * and raises PropertyChanged only when the value differs. RelayCommand runs its action only while
 * its predicate allows it. Nothing raises CanExecuteChanged by itself, so the owner calls
 * RaiseCanExecuteChanged whenever the predicate's inputs change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace MelleVel.App.Presentation
{
    /// <summary>
    /// Presentation-layer base for view models.
    /// </summary>
    internal abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // An equal value returns false and raises nothing, so setting the same value again
            // causes no rebinding.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            // The field is stored before the event fires, so handlers that read the property see
            // the new value.
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Notify that every property changed (empty property name means "all", the WPF convention).
        /// </summary>
        protected void OnAllPropertiesChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>
    /// Minimal WPF command backed by delegates.
    /// </summary>
    internal sealed class RelayCommand : ICommand
    {
        private readonly System.Action<object> _execute;
        private readonly System.Func<object, bool> _canExecute;

        public RelayCommand(System.Action execute, System.Func<bool> canExecute = null)
            : this(_ => execute(), canExecute == null ? (System.Func<object, bool>)null : _ => canExecute())
        {
            // The chained constructor only sees the wrapping lambda, which is never null, so a
            // null action can only be caught here.
            if (execute == null)
            {
                throw new System.ArgumentNullException(nameof(execute));
            }
        }

        public RelayCommand(System.Action<object> execute, System.Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new System.ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event System.EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always executable.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            // Execute checks again, so an invocation while the command is disabled silently does
            // nothing.
            if (CanExecute(parameter))
            {
                _execute(parameter);
            }
        }

        /// <summary>Re-query CanExecute after the state the predicate reads changed.</summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
