using CalneVo.Interview.MVVM;
using CalneVo.Interview.Utility;
using System;
using System.Windows.Input;

namespace CalneVo.Interview.ViewModel
{
	/// <summary>
	/// Wrapper for view model to be used for Authentication code verification
	/// </summary>
	class AuthenticationCodeDialogVM : ObservableObject
	{
		public enum ValidationStatusEnum
		{
			ValidThisDevice,
			ValidOtherDevice,
			Invalid,
			NotEvaluated
		}

		private string deviceID;
		private string recordingTime;

		private string authenticationCode;
		private string evaluatedAuthenticationCode;

		private ValidationStatusEnum validationStatus = ValidationStatusEnum.NotEvaluated;
		private bool? dialogResult;

		/// <summary>
		/// Device ID of the device which exported the recording (as decoded from the file sent for verification)
		/// </summary>
		public string DeviceID
		{
			get
			{
				return deviceID;
			}
			set
			{
				deviceID = value;
				RaisePropertyChanged(() => DeviceID);
			}
		}

		/// <summary>
		/// Recording time of the file sent for verification
		/// </summary>
		public string RecordingTime
		{
			get
			{
				return recordingTime;
			}
			set
			{
				recordingTime = value;
				RaisePropertyChanged(() => RecordingTime);
			}
		}

		public ValidationStatusEnum ValidationStatus
		{
			get { return validationStatus; }
			set { validationStatus = value; RaisePropertyChanged(() => ValidationStatus); }
		}

		public bool? DialogResult
		{
			get
			{
				return dialogResult;
			}
			set
			{
				dialogResult = value;
				RaisePropertyChanged(() => DialogResult);
			}
		}

		public string AuthenticationCode
		{
			get { return authenticationCode; }
			set
			{
				authenticationCode = value;
				// Any change to the code drops the last result, so stale device and time details
				// are never shown for a new code.
				ValidationStatus = ValidationStatusEnum.NotEvaluated; // Automatically reset status when the user changes the authentication code.
				DeviceID = ""; // Clear the information.
				RecordingTime = ""; // Clear the information.
				RaisePropertyChanged(() => AuthenticationCode);
			}
		}

		/// <summary>
		/// Authentication code whose data was decoded to fill the DeviceID and Recording time properties.
		/// </summary>
		public string EvaluatedAuthenticationCode
		{
			get { return evaluatedAuthenticationCode; }
			set
			{
				evaluatedAuthenticationCode = value;
				RaisePropertyChanged(() => EvaluatedAuthenticationCode);
			}
		}

        public ICommand VerifyCommand
        {
            get { return new RelayCommand(VerifyExecute); }
        }

        public ICommand CloseCommand
        {
            get { return new RelayCommand(() => DialogResult = true); }
        }

        /// <summary>
        /// Decodes the code; any exception from decoding marks it Invalid and clears the details.
        /// </summary>
        private void VerifyExecute()
        {
            var amc = new AuthenticationCodeMaker();
            byte auditVersion;
            DateTime recordingTime;
            try
            {
                // Decoding writes the device ID straight into the field; the property is set again
                // below to raise change notification.
                amc.Decode(authenticationCode, out auditVersion, out deviceID, out recordingTime);
                // A device counts as this one when its ID matches one of this machine's MAC
                // addresses.
                ValidationStatus = MachineInfo.HasMACAddress(deviceID) ? ValidationStatusEnum.ValidThisDevice : ValidationStatusEnum.ValidOtherDevice;
                DeviceID = deviceID;
                // The recording time is shown in local time.
                RecordingTime = recordingTime.ToLocalTime().ToString();
                // Records which code the details belong to; it is left as it was when decoding
                // fails.
                EvaluatedAuthenticationCode = AuthenticationCode;
            }
            catch (Exception)
            {
                ValidationStatus = ValidationStatusEnum.Invalid;
                DeviceID = "";
                RecordingTime = "";
            }
        }
	}
}
