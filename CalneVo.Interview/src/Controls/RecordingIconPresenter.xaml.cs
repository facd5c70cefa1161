/*
 * A user control whose XAML presents a recording icon; it adds one ContentTemplate dependency
 * property that callers set in markup to choose the template.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalneVo.Interview.Controls
{
    /// <summary>
    /// Interaction logic for RecordingIconPresenter.xaml
    /// </summary>
    public partial class RecordingIconPresenter : UserControl
    {
       
        /// <summary>
        /// Registered with a null default, so no template value exists until one is assigned or
        /// bound.
        /// </summary>
        public static readonly DependencyProperty ContentTemplateProperty
            = DependencyProperty.Register(nameof(ContentTemplate), typeof(DataTemplate), typeof(RecordingIconPresenter)
                , new UIPropertyMetadata(null));
        public DataTemplate ContentTemplate
        {
            get
            {
                return (DataTemplate)GetValue(ContentTemplateProperty);
            }
            set
            {
                 SetValue(ContentTemplateProperty, value);
            }
        }

        public RecordingIconPresenter()
        {
            InitializeComponent();
        }
    }
}
