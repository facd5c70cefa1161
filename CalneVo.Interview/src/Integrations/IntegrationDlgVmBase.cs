using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;

namespace CalneVo.Interview.Integrations
{
    /// <summary>
    /// Common part of the upload dialogs' view models: the target file name and the upload format
    /// to choose. A subclass validates its fields through IDataErrorInfo's indexer; HasErrors is
    /// true while any property has a message.
    /// </summary>
    public abstract class IntegrationDlgVmBase : ObservableObject
    {
        /// <summary>An upload format as the dialog lists it.</summary>
        public class UploadFormatItem
        {
            public UploadFormatEnum format;
            public string description;

            public override string ToString()
            {
                return description;
            }
        }

        private string targetFilename;
        private UploadFormatItem selectedUploadFormat;
        private List<UploadFormatItem> uploadFormats = new List<UploadFormatItem>();

        protected IntegrationDlgVmBase(IDialogService dialogService, WebClientSupport.UploadTarget uploadTarget)
        {
            DialogService = dialogService;
            UploadTarget = uploadTarget;
        }

        protected IntegrationDlgVmBase(IDialogService dialogService, int uploadTarget)
            : this(dialogService, (WebClientSupport.UploadTarget)uploadTarget)
        {
        }

        protected IDialogService DialogService { get; }

        public WebClientSupport.UploadTarget UploadTarget { get; }

        public string DisplayName { get; set; }

        public System.Uri ClientURI { get; set; }

        public string TargetFilename
        {
            get { return targetFilename; }
            set
            {
                targetFilename = value;
                RaisePropertyChanged(() => TargetFilename);
            }
        }

        public List<UploadFormatItem> UploadFormats
        {
            get { return uploadFormats; }
        }

        public UploadFormatItem SelectedUploadFormat
        {
            get { return selectedUploadFormat; }
            set
            {
                selectedUploadFormat = value;
                RaisePropertyChanged(() => SelectedUploadFormat);
            }
        }

        public void SetUploadFormats(List<UploadFormat> formats)
        {
            uploadFormats = formats.Select(f => new UploadFormatItem { format = f.Format, description = f.Description }).ToList();
            RaisePropertyChanged(() => UploadFormats);
        }

        /// <summary>Selects the preferred format, or the first offered one when it is not offered.</summary>
        public void SelectUploadFormat(UploadFormatEnum preferred)
        {
            SelectedUploadFormat = uploadFormats.Find(i => i.format == preferred) ?? uploadFormats.FirstOrDefault();
        }

        /// <summary>Messages for the whole object: none, the fields carry their own.</summary>
        public string Error
        {
            get { return null; }
        }

        public bool HasErrors
        {
            get
            {
                var info = this as IDataErrorInfo;
                return info != null && GetType().GetProperties()
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .Any(p => !string.IsNullOrEmpty(info[p.Name]));
            }
        }
    }
}
