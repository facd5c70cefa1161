/*
 * Shows an audit log bound to the given view model. CloseCommand sets DialogResult to true and
 * closes the window, which ends a ShowDialog call with true.
 */
using System.Windows;
using System.Windows.Input;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.ViewModel;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for AuditLogWindow.xaml
    /// </summary>
    public partial class AuditLogWindow : Window
    {
        public AuditLogWindow(AuditLogViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
            this.CloseCommand = new RelayCommand(() => { this.DialogResult = true; this.Close(); });
        }

        public ICommand CloseCommand { get; private set; }
    }
}
