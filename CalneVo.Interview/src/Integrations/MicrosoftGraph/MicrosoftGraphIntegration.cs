/*
 * Uploads the selected recording to the server, after getting an access token through MSAL, when
 * the user confirms a modal dialog. ConfigureUI must run before the command executes, because it
 * builds the authority and redirect URIs and creates the public client application bound to the
 * main window. On execution the code fetches the recording's supported formats, shows the dialog
 * and acquires a token, either by forcing a login or by trying first without a prompt. It then
 * posts the recording with the token and an optional SignalR client id. The last
 * AuthenticationResult is kept between runs so that its user name can be offered as an account
 * choice, and Logout clears it.
 */
using ErrorLog;
using Microsoft.Identity.Client;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using CalneVo.Interview.ViewModel;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace CalneVo.Interview.Integrations.MicrosoftGraph
{
  class MicrosoftGraphIntegration : IntegrationProviderBase
  {
    IInterviewerWebServiceClient    client;
    IDialogService                  dialogService;
    readonly ErrorLogger            errorLog;

    /// <summary>
    /// Shared instance that marks "ask for login"; the execute method checks it by reference, not
    /// by name, so every option list must contain this same object.
    /// </summary>
    AccountOption                   promptOption = new AccountOption("prompt me");
    MainWindowViewModel             mainVm;
    /// <summary>
    /// Set by GetAccessTokenAsync and read by LastAuthorizedUser; null means no remembered account
    /// is offered in the dialog.
    /// </summary>
    AuthenticationResult            authResult = null;

    string                          azureAdTenantId;
    string                          azureAdAuthorizationHost;
    string                          azureAdClientAppId;
    string                          azureAdInterviewerApiAppId;
    string[]                        graphUserScopes;

    IPublicClientApplication        pca;
    WindowInteropHelper             wih;

    /// <summary>
    /// IntegrationMode starts from integrationInfo, but ConfigureUI later overwrites it with the UI
    /// configuration's value.
    /// </summary>
    public MicrosoftGraphIntegration( MainWindowViewModel mainVM, IInterviewerWebServiceClient apiClient, IDialogService dialogService, ErrorLogger errorLog, IntegrationInfo integrationInfo ) : base(apiClient)
    {
      Name = "MicrosoftGraphIntegration";
      DisplayName = "Microsoft";
      Icon = "\uE801";

      mainVm = mainVM;
      client = apiClient;
      this.dialogService = dialogService;
      this.errorLog = errorLog;

      Command = new RelayCommand( MicrosoftUploadRecordingExecute, CanMicrosoftUploadRecordingExecute );

      IntegrationMode = integrationInfo.Mode;
    }

    public override void Logout()
    {
      authResult = null;
    }

    public override void ConfigureUI( UIConfiguration uiConfig )
    {
      base.ConfigureUI(uiConfig);

      ClientURI = uiConfig.AzureClientURI;
      azureAdAuthorizationHost = uiConfig.AzureADAuthorizationHost;
      azureAdTenantId = uiConfig.AzureADTenantId;
      azureAdInterviewerApiAppId = uiConfig.AzureADInterviewerApiAppId;
      azureAdClientAppId = uiConfig.AzureADClientAppId;
      graphUserScopes = new string[] { $"api://{azureAdInterviewerApiAppId}/upload_as_user" };
      IntegrationMode = uiConfig.MicrosoftGraphIntegrationMode;

      Uri authorizationHostUri = new Uri( new Uri( azureAdAuthorizationHost ), azureAdTenantId );
      Uri redirectUri = new Uri( authorizationHostUri, "common/oauth2/nativeclient" );

      App app = Application.Current as App;
      // The helper's Handle is read in GetAccessTokenAsync to parent the interactive login window
      // to the main window.
      wih = new WindowInteropHelper( app.MainWindow );
      pca = PublicClientApplicationBuilder.Create( azureAdClientAppId )
        .WithAuthority( authorizationHostUri.ToString() )
        .WithRedirectUri( redirectUri.ToString() )
        .Build(); 
    }

    /// <summary>
    /// Enabled only when the integration is not disabled and a selected recording is complete, not
    /// being burned and exportable.
    /// </summary>
    bool CanMicrosoftUploadRecordingExecute()
    {
      if( IntegrationMode == IntegrationMode.Disabled )
        return false;

      RecordingViewModel rvm = mainVm.SelectedRecording;

      bool rc = true;
      if( rvm == null || rvm.RecordingStatus == RecordingStatus.Incomplete || rvm.IsBurning || !rvm.IsExportable )
        rc = false;
      return rc;
    }

    string LastAuthorizedUser
    {
      get
      {
        string lastAuthorizedUser = "";
        if (authResult != null)
          try
          {
            // Parses the access token as a JWT and takes its first "name" claim; any failure, such
            // as a non-JWT token or no such claim, is swallowed and leaves the empty string.
            lastAuthorizedUser = (new JwtSecurityTokenHandler().ReadToken(authResult.AccessToken) as JwtSecurityToken).Claims.
                First(c => c.Type == "name").Value;
          }
          catch { }
        return lastAuthorizedUser;
      }
    }

    /// <summary>
    /// Leaves only the prompt option, because a failed token attempt has already cleared
    /// authResult, so the remembered account no longer exists.
    /// </summary>
    void ResetAccountOptions( MicrosoftUploadRecordingDlgVm vm )
    {
      vm.AccountOptions = new List<AccountOption>();
      vm.AccountOptions.Add(promptOption);
      vm.SelectedAccountOption = vm.AccountOptions.First();
    }

    bool ShowUploadDlg( MicrosoftUploadRecordingDlgVm vm, IDialogService svc )
    {
      UploadRecordingDlg dlg = new UploadRecordingDlg();
      // Clears the previous dialog result so a reshown dialog does not start out already closed
      // with the old result.
      vm.Reset();
      return svc.ShowModalDialog( dlg, vm );
    }

    private async void MicrosoftUploadRecordingExecute()
    {
      bool askAccountToUse = true;
      RecordingViewModel rvm = mainVm.SelectedRecording;
      mainVm.ShowPopup(MainWindowViewModel.PopupDialogState.ModalSequence);
      // The sortable "s" date format contains colons, which are stripped, so a time such as
      // 14:07:09 appears as 140709 in the name.
      string targetFilename = $"Interview {rvm.RecordingID} ({rvm.DateRecordedLocal.ToString("s").Replace(":","")})";

      MicrosoftUploadRecordingDlgVm vm = new MicrosoftUploadRecordingDlgVm( dialogService )
      {
        ClientURI = ClientURI,
        DisplayName = DisplayName,
        SelectedUploadService = UploadServiceEnum.AzureStorageBlob,
        TargetFilename = targetFilename
      };

      vm.AccountOptions = new List<AccountOption>();
      // The remembered user is listed first and so preselected; keeping it means no forced login
      // at the token step.
      if (authResult != null)
      {
        vm.AccountOptions.Add(new AccountOption(LastAuthorizedUser));
      }
      vm.AccountOptions.Add(promptOption);
      vm.SelectedAccountOption = vm.AccountOptions.First();

      try
      {
        // A null result from GetAsync makes ToList throw, which lands in the same catch as a
        // failed request.
        vm.SetUploadFormats( (await client.GetAsync<List<UploadFormat>>($"Integrations/Common/SupportedFormats/{rvm.RecordingID}")).ToList() );
        // WAV is preselected. If the server does not offer it, the first offered format is used.
        vm.SelectUploadFormat( UploadFormatEnum.Wav );
        // An empty list goes through the same error report; the dialog is then skipped by the
        // check below.
        if (vm.UploadFormats.Count == 0)
          throw new Exception("Empty list");
      }
      catch (Exception ex)
      {
        string msg = "Error getting upload formats: " + ex.Message;
        errorLog.WriteErrorMessage( msg );
        dialogService.ShowMessageBox( msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK );
      }

      if ( vm.UploadFormats != null && vm.UploadFormats.Count > 0 )
      {
        bool okayToShowDlg = ShowUploadDlg( vm, dialogService );
        // Repeats the dialog only while token acquisition fails; once a token exists, one upload
        // is attempted and the loop breaks.
        while( okayToShowDlg )
        {
          bool forceLogin = (vm.SelectedAccountOption == promptOption);
          string token = await GetAccessTokenAsync(forceLogin);
          if ( token == null )
          {
            ResetAccountOptions( vm );
            okayToShowDlg = ShowUploadDlg( vm, dialogService );
            continue;
          }

          // The popup is hidden here, so the final check must not hide it a second time.
          askAccountToUse = false;
          mainVm.HidePopup();

          MicrosoftGraphUploadInfo uploadInfo = new MicrosoftGraphUploadInfo()
          {
            oboToken = token,
            uploadService = vm.SelectedUploadService,
            uploadFormat = vm.SelectedUploadFormat.format,
            targetFilename = vm.TargetFilename
          };

          int recordingId = rvm.RecordingID;
          string signalRClientId = mainVm.SignalRClientId;
          rvm.OperationCanceller = new System.Threading.CancellationTokenSource();
          rvm.IsUploading = true;

          // For a client id c1 this yields "?clientid=c1"; a blank id sends no query string.
          string queryParams = string.IsNullOrWhiteSpace(signalRClientId) ? "" : $"?clientid={signalRClientId}";

          UploadResult ur = new UploadResult() { status = UploadResultEnum.CompleteFailure };
          bool failed = false;
          try
          {
            ur = await client.UploadRecordingAsync( rvm.RecordingData, $"Integrations/MicrosoftGraph/Upload/{recordingId}{queryParams}", uploadInfo, rvm.OperationCanceller.Token );
          }
          catch( Exception ex )
          {
            failed = true;
            // A cancellation through the recording's canceller is only logged as debug, while
            // other exceptions are logged and shown with guidance.
            if( !(rvm.OperationCanceller?.IsCancellationRequested ?? false) )
            {
              this.errorLog.WriteErrorMessage( ex.Message ?? "Unexpected error" );
              this.dialogService.ShowMessageBox( (ex.Message ?? "Unexpected error") + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK );
            }
            else
            {
              this.errorLog.WriteDebugMessage("Upload canceled");
            }
          }
          if( !failed )
          {
            // A null result or any non-success status counts as failure and is reported with the
            // server's statusMsg when present.
            if( ur == null || ur.status != UploadResultEnum.Success )
            {
              if( !(rvm.OperationCanceller?.IsCancellationRequested ?? false) )
              {
                this.errorLog.WriteErrorMessage( ur?.statusMsg ?? "Unexpected error" );
                this.dialogService.ShowMessageBox( (ur?.statusMsg ?? "Unexpected error") + "\n\n" + ErrorGuidance, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK );
              }
              else
              {
                this.errorLog.WriteDebugMessage("Upload canceled");
              }
            }

          }
          break;
        }
      }

      // Covers every exit that never reached the upload: a format error, the dialog being
      // dismissed, or the loop ending.
      if( askAccountToUse )
        mainVm.HidePopup();
    }

    /// <summary>
    /// Acquires a propper access token for use with the Microsoft Graph
    /// </summary>
    private async System.Threading.Tasks.Task<string> GetAccessTokenAsync( bool forcePrompt )
    {
      // Local mode skips sign-in and returns a string built from a token with a random GUID;
      // authResult is left untouched.
      if (IntegrationMode == IntegrationMode.Local)
      { // proof of concept upload
        Azure.Core.AccessToken mockAccessToken = new Azure.Core.AccessToken(Guid.NewGuid().ToString(), DateTimeOffset.Now);
        return mockAccessToken.ToString();
      }

      // A forced prompt makes one ForceLogin attempt. Otherwise the first of two attempts uses
      // Prompt.Never, and a failure switches the second to ForceLogin.
      Prompt prompt = forcePrompt ? Prompt.ForceLogin : Prompt.Never;
      int tries = forcePrompt ? 1 : 2;

      string accessToken = null;
      // Cleared up front so that a failed or cancelled attempt also forgets the previously
      // remembered account.
      authResult = null;

      // Acquire access token for the Microsoft Graph
      while( authResult == null && tries-- > 0 )
      {
        try
        {
          authResult = await pca.AcquireTokenInteractive(graphUserScopes)
            .WithParentActivityOrWindow(wih.Handle)
            .WithTenantId( azureAdTenantId )
            .WithPrompt(prompt)
            .ExecuteAsync();

          accessToken = authResult.AccessToken;
        }
        catch (Exception ex)
        {
          authResult = null;
          MsalClientException ace = ex as MsalClientException;
          // A user cancel ends the attempts at once without any message.
          if( ace?.ErrorCode == "authentication_canceled" )
          {
            break;
          }
          else if( tries == 0 )
          {
            // Only a failure on the final attempt is shown to the user; an earlier failure is
            // logged as a warning and retried.
            this.errorLog.WriteErrorMessage("Error authenticating with Microsoft Azure Active Directory service: " + ex.Message);
            this.dialogService.ShowMessageBox( "Error authenticating with Microsoft Azure Active Directory service: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK );
          }
          else
          {
            if( ace != null )
              this.errorLog.WriteWarningMessage("MSAL error authenticating silently with Microsoft Azure Active Directory service: " + ace.ToString());
            else
              this.errorLog.WriteWarningMessage("Error authenticating silently with Microsoft Azure Active Directory service: " + ex.Message);
				    prompt = Prompt.ForceLogin;
          }
        }
      }

      // Null on cancel or failure, which the caller answers by resetting the account options and
      // reshowing the dialog.
      return accessToken;
    }
  }

  /// <summary>
  /// Only the Name is shown in the dialog; the prompt choice is recognized by object identity, so
  /// two options may share a name.
  /// </summary>
  public class AccountOption
  {
    public AccountOption( string _name ) { Name = _name; }
    public string Name { get; set; }
  }
}
