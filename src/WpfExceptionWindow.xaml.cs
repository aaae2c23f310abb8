/*
 * Exception window whose view model comes from DataContext. The restart button sets Restart and
 * hides the window instead of closing it, so the caller reads Restart afterwards.
 */
using System.Windows;
using SolvoZa.ViewModel;

namespace SolvoZa
{
    public partial class WpfExceptionWindow : Window
    {
        ExceptionViewModel _vm;

        public System.Exception Exception
        {
            get { return _vm.Exception; }
            set { _vm.Exception = value; }
        }

        public bool Restart { get; private set; }

        public WpfExceptionWindow()
        {
            InitializeComponent();
            _vm = (ExceptionViewModel)DataContext;
        }

        void OnRestartButtonClick(object sender, RoutedEventArgs e)
        {
            Restart= true;
            Hide();
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            WpfWindowHelper.RemoveIcon(this);
            base.OnSourceInitialized(e);
        }
    }
}
