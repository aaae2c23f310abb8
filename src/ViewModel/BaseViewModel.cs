/*
 * Base that raises PropertyChanged by name. Its nested Command runs a stored action and reports
 * its Enabled flag through CanExecute.
 */
using System;
using System.Windows.Input;

namespace SolvoZa.ViewModel
{
	public class BaseViewModel : System.ComponentModel.INotifyPropertyChanged
	{
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		protected class Command : ICommand
		{
			Action _action;

			public event EventHandler CanExecuteChanged;
			public bool Enabled
			{
				get { return _enabled; }
				set
				{
					// CanExecuteChanged fires only on a real change; assigning the current value
					// raises nothing.
					if (_enabled == value)
						return;
					_enabled = value;
					OnCanExecuteChanged();
				}
			}
			bool _enabled = true;

			public Command(Action action)
			{
				_action = action;
			}

			public bool CanExecute(object parameter)
			{
				return _enabled;
			}

			/// <summary>
			/// Ignores both the parameter and Enabled, so callers must check CanExecute themselves.
			/// </summary>
			public void Execute(object parameter)
			{
				_action.Invoke();
			}

			protected virtual void OnCanExecuteChanged()
			{
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
