namespace CalneVo.Interview.Integrations.AxonEvidence
{
    /// <summary>
    /// Interaction logic for AxonEvidenceUploadDlg.xaml
    /// </summary>
    public partial class AxonEvidenceUploadDlg
    {
        /// <summary>
        /// All fields bind to the view model that is passed in with the dialog.
        /// </summary>
        public AxonEvidenceUploadDlg()
        {
            InitializeComponent();
        }
    }
}
