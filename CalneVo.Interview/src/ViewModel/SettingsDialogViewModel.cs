/*
 * Dialog view model for application settings. Its properties read and write Settings.Default
 * entries directly, so edits apply in memory at once. The save command persists them and sets
 * DialogResult to true for the view to act on. The device ID is filled from the machine's MAC
 * address string when the dialog is created.
 */
using Unity;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Properties;
using CalneVo.Interview.Services;
using CalneVo.Interview.Utility;
using System;
using System.IO;
using System.Windows.Input;

namespace CalneVo.Interview.ViewModel
{
    public class SettingsDialogViewModel : ObservableObject
    {
        /// <summary>
        /// An empty folder setting is filled with a default under the user's local application
        /// data. It is written into the settings, so a later Save persists it.
        /// </summary>
        public string RecordingFileDir
        {
            get
            {
                if (String.IsNullOrEmpty(settings.RecordingFileDir))
                {
                    settings["RecordingFileDir"] = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Ralrodor\\CalneVo Interviewer\\Recordings");
                }
                return settings.RecordingFileDir;
            }
            set
            {
                settings["RecordingFileDir"] = value;
            RaisePropertyChanged(() => RecordingFileDir);
            }
        }
        /// <summary>
        /// Shared default settings instance. Changes stay in memory until SaveSettingsExecute calls
        /// Save.
        /// </summary>
        private Settings settings = Settings.Default;

        private bool? dialogResult;
        public bool? DialogResult
        {
            get { return dialogResult; }
            set { dialogResult = value; RaisePropertyChanged(() => DialogResult); }
        }

        private IUnityContainer unityContainer;

        public string DeviceID { get; set; }

        public SettingsDialogViewModel(IUnityContainer container)
        {
            unityContainer = container;


            // Read once at construction, so a change of network adapter shows only in a new
            // dialog.
            DeviceID = MachineInfo.GetMACAddressString();

            SaveSettingsCommand = new RelayCommand(SaveSettingsExecute);
        }
        public ICommand SaveSettingsCommand { get; private set; }

        /// <summary>
        /// Saves the settings entries, which the property setters change directly, then sets
        /// DialogResult so the view can close.
        /// </summary>
        public void SaveSettingsExecute()
        {
            var ds = unityContainer.Resolve<IDialogService>();

            settings.Save();
            DialogResult = true;
        }
    }
}
