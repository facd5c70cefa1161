using System.Windows.Controls;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for MediaControlsView.xaml
    /// </summary>
    public partial class MediaControlsView : UserControl
    {
        /// <summary>
        /// Builds the control from XAML; media commands come through bindings.
        /// </summary>
        public MediaControlsView()
        {
            this.InitializeComponent();

        }
    }
}
