/*
 * Backs the upload dialog with the chosen upload service, the account option and a validation of
 * TargetFilename through IDataErrorInfo. The caller fills AccountOptions and the format lists
 * before showing the dialog. Pressing OK sets DialogResult, and Reset clears it before the dialog
 * is shown again.
 */
using System.Collections.Generic;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using System.Linq.Expressions;
using System.Windows.Input;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using System.ComponentModel;

namespace CalneVo.Interview.Integrations.MicrosoftGraph
{
  class MicrosoftUploadRecordingDlgVm : IntegrationDlgVmBase, IDataErrorInfo
  {
    bool? dialogResult = null;

    /// <summary>
    /// Each read builds a new two-entry list, and assignments are discarded.
    /// </summary>
    public List<UploadServiceEnum> UploadServices
    {
      get
      {
        return new List<UploadServiceEnum>()
        {
          UploadServiceEnum.AzureStorageBlob, UploadServiceEnum.AmazonS3
        };
      }
      set { }
    }

    public UploadServiceEnum SelectedUploadService { get; set; }

    public List<AccountOption> AccountOptions { get; set; }

    public AccountOption SelectedAccountOption { get; set; }

    /// <summary>
    /// True only when a remembered account is listed beside the prompt option.
    /// </summary>
    public bool CanEditAccountOption
    { 
      get
      {
        return AccountOptions.Count > 1;
      }
    }

    public bool? DialogResult
    {
      get { return this.dialogResult; }
      set
      {
        this.dialogResult = value;
        RaisePropertyChanged(() => DialogResult);
      }
    }

    /// <summary>
    /// OK stays disabled while HasErrors is true; executing it only sets DialogResult.
    /// </summary>
    public ICommand DoOkCommand
    {
      get
      {
        return new RelayCommand(
          () =>
          {
            DialogResult = true;
          },
          () =>
          {
            return (!HasErrors);
          }
        );
      }
    }

    string IDataErrorInfo.this[string prop]
    {
      get
      {
        // An empty or whitespace-only TargetFilename is the only error reported; every other
        // property is valid.
        if (prop == "TargetFilename" && string.IsNullOrWhiteSpace(TargetFilename))
        { // check required
          return "Enter the name to be used for the uploaded content.";
        }
        return null;
      }
    }

    public MicrosoftUploadRecordingDlgVm(IDialogService _dialogService) : base(_dialogService, 0)
    {

    }

    public void Reset()
    {
      // Writes the field directly, so no change notification is raised.
      this.dialogResult = null;
    }
  }
}
