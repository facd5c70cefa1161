/*
 * Drives a login screen: LoginCommand runs LogonUserExecute asynchronously, which sets Busy, asks
 * the authentication service to impersonate the entered user and keeps the returned principal.
 * Failures are logged and turned into a short status message. Afterwards the password is cleared,
 * and on failure the service is told to authenticate the running user as the system account before
 * Busy is reset. Editing UserName or Password clears Status.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Input;

using ErrorLog;

using CalneVo.Interview.MVVM;
using CalneVo.Interview.MVVM.Async;
using CalneVo.Interview.Services;
using CalneVo.Interview.Services.Security;
using CalneVo.Interview.WebClient.Exceptions;

namespace CalneVo.Interview.ViewModel
{
	public class LoginViewModel : ObservableObject
	{
		#region Fields

		private string userName;
		private string password;
		private string status = "";
		private bool busy;
		private InterviewerPrincipal loggedInPrincipal;
		private ICommand loginCommand;
		private ErrorLogger logger = ErrorLogger.GetLogger();
		private IAuthenticationService authenticationService;
		#endregion //Fields

		#region Properties

		public string UserName
		{
			get { return userName; }
			set
			{
				userName = value;
				Status = "";
				RaisePropertyChanged(() => UserName);
			}
		}

		public string Password
		{
			get { return password; }
			set
			{
				password = value;
				Status = "";
				RaisePropertyChanged(() => Password);
			}
		}

		public string Status
		{
			get { return status; }
			set
			{
				status = value;
				RaisePropertyChanged(() => Status);
				RaisePropertyChanged(() => ShowStatus);
			}
		}

		public bool ShowStatus
		{
			// False while a login is in progress, or when the status text is null or empty.
			get { return !busy && !String.IsNullOrEmpty(status); }
		}

		public bool Busy
		{
			get { return busy; }
			set
			{
				busy = value;
				RaisePropertyChanged(() => Busy);
				RaisePropertyChanged(() => ShowStatus);
			}
		}

		public string LoggedIn { get; set; }


		public IDialogService DialogService { get; set; }

		public InterviewerPrincipal LoggedInPrincipal
		{
			get { return this.loggedInPrincipal; }
		}
		#endregion //Properties

		#region Commands

		public ICommand LoginCommand
		{
			get
			{
				if (loginCommand == null)
				{
					// Created on the first read and reused after that, so bindings share one
					// command instance.
					loginCommand = new AsyncCommand<int>(() => LogonUserExecute());
				}
				return loginCommand;
			}
		}
		public LoginViewModel()
		{
		}

		public LoginViewModel(IAuthenticationService authService)
		{
			authenticationService = authService;
		}

		#endregion //Commands

		private async Task<int> LogonUserExecute()
		{
			int retval = 0;
			var statusMsg = "";
			try
			{
				Busy = true;
				loggedInPrincipal = await authenticationService.ImpersonateUser(this.UserName, this.Password);
				// Reached only when ImpersonateUser completes without throwing; retval 1 then
				// marks success as the command's result.
				RaisePropertyChanged(() => LoggedIn);
				retval = 1;
			}
			catch (SimpleHttpRequestException e)
			{
				loggedInPrincipal = null;
				if (e.StatusCode == HttpStatusCode.Unauthorized)
				{
					logger.WriteInfoMessage(
						String.Format("Login of user '{0}' failed: {1}", this.UserName, "Unauthorized"));
					statusMsg = "Unauthorized";
				}
				else
				{
					logger.WriteInfoMessage(String.Format("Login of user '{0}' failed: {1}", this.UserName, e.Message));
					statusMsg = "Login failed";
				}
			}
			catch (Exception e)
			{
				loggedInPrincipal = null;
				logger.WriteInfoMessage(String.Format("Login of user '{0}' failed: {1}", this.UserName, e.Message));
				statusMsg = "Login failed";
			}

			// Runs after both success and failure; on success statusMsg is still empty, so Status
			// is cleared too.
			Password = "";
			Status = statusMsg;
			// Busy is reset only on failure, after the system-account call finishes; on success it
			// stays true.
			if (retval == 0)
			{
				await authenticationService.AuthenticateRunningUserAsSystemAccountAsync();
				Busy = false;
			}
			return retval;
		}
	}
}
