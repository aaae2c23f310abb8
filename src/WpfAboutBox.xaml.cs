/*
 * WPF about window that takes its view model from DataContext. It hides on an immediate update
 * request. Ctrl+C on the log list runs the copy command, and the list's selection is mirrored into
 * the view model. Closing the main window closes this window too.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvoZa.Update;
using SolvoZa.ViewModel;

namespace SolvoZa
{
	public partial class WpfAboutBox : Window
	{
		AboutBoxViewModel _vm;

		public UpdateRequest UpdateRequest { get => _vm.UpdateRequest; }

		public WpfAboutBox()
		{
			InitializeComponent();
			_vm = (AboutBoxViewModel)DataContext;
			_vm.ImmediateUpdateRequested += (s, e) => Hide();

			var copyBinding = new KeyBinding(_vm.CopyLogMessageCommand, new KeyGesture(Key.C, ModifierKeys.Control));
			logListBox.InputBindings.Add(copyBinding);
			logListBox.SelectionChanged += (s, e) => LogListBoxSelectionChanged(e);

			Application.Current.MainWindow.Closing += (s, e) => Close();
		}

		void LogListBoxSelectionChanged(SelectionChangedEventArgs e)
		{
			// Rebuilt on each change and sorted by Index, so copied messages keep list order
			// whatever order they were selected in.
			_vm.SelectedLogMessages.Clear();
			_vm.SelectedLogMessages.AddRange(logListBox.SelectedItems.Cast<LogItem>().OrderBy(x => x.Index));
		}

		void OnUpdateLinkLeftMouseDown(object sender, MouseButtonEventArgs e)
		{
			_vm.BeginUpdateStep();
		}

		void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// While visible, a close only collapses the window and resets the service, so it can
			// be shown again. Once it is hidden, a later close goes through.
			if (this.Visibility == Visibility.Visible)
			{
				e.Cancel = true;
				this.Visibility = Visibility.Collapsed;
				_vm.ResetService();
			}
		}

		protected override void OnSourceInitialized(System.EventArgs e)
		{
			WpfWindowHelper.RemoveIcon(this);
			WpfWindowHelper.HideMinimizeAndMaximizeButtons(this);
			base.OnSourceInitialized(e);
		}
	}
}
