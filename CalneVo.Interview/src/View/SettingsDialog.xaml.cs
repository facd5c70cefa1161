/*
 * Shows the settings dialog, whose button runs the save command of its SettingsDialogViewModel
 * data context.
 */
using CalneVo.Interview.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace CalneVo.Interview.View
{
	/// <summary>
	/// Interaction logic for SettingsDialog.xaml
	/// </summary>
	public partial class SettingsDialog : Window
	{
		public SettingsDialog()
		{
			InitializeComponent();
		}

		private static void UpdateTextBoxBindings(object sender, RoutedEventArgs e)
		{
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			(this.DataContext as SettingsDialogViewModel).SaveSettingsCommand.Execute(default);
		}
	}
}
