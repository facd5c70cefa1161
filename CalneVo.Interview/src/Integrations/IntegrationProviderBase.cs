using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;

namespace CalneVo.Interview.Integrations
{
    /// <summary>
    /// Common part of the upload integrations: what the main window shows for each (name, icon,
    /// command, mode) and the upload formats the server offers for a recording.
    /// </summary>
    public abstract class IntegrationProviderBase : ObservableObject, IIntegrationProvider
    {
        private readonly IInterviewerWebServiceClient client;

        protected IntegrationProviderBase(IInterviewerWebServiceClient client)
        {
            this.client = client;
        }

        public string Name { get; protected set; }

        public string DisplayName { get; protected set; }

        /// <summary>The icon's glyph in the application's symbol font.</summary>
        public string Icon { get; protected set; }

        public ICommand Command { get; protected set; }

        public IntegrationMode IntegrationMode { get; protected set; }

        /// <summary>The service's address, from the server's UI configuration.</summary>
        public System.Uri ClientURI { get; protected set; }

        /// <summary>Added to upload error messages.</summary>
        public virtual string ErrorGuidance
        {
            get { return "Contact CalneVo Technical Support for help."; }
        }

        public virtual void ConfigureUI(UIConfiguration uiConfig)
        {
        }

        public virtual void Logout()
        {
        }

        /// <summary>The formats the server can upload the recording in.</summary>
        protected async Task<List<UploadFormat>> GetSupportedUploadFormatsAsync(int recordingID)
        {
            return await client.GetAsync<List<UploadFormat>>("Integrations/Common/SupportedFormats/" + recordingID);
        }
    }
}
