/*
 * User control with no logic of its own; its constructor only loads the content declared in its
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalneVo.Interview.View
{
    /// <summary>
    /// Interaction logic for ServerConnectingView.xaml
    /// </summary>
    public partial class ServerConnectingView : UserControl
    {
        public ServerConnectingView()
        {
            InitializeComponent();
        }
    }
}
