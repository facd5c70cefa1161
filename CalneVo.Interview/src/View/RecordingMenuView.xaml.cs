using System.Windows.Controls;

namespace CalneVo.Interview.View
{
	/// <summary>
	/// Interaction logic for RecordingMenuView.xaml
	/// </summary>
	public partial class RecordingMenuView : UserControl
	{
		/// <summary>
		/// Code-behind only loads the XAML.
		/// </summary>
		public RecordingMenuView()
		{
			this.InitializeComponent();
		}
	}
}
