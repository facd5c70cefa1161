namespace CalneVo.Interview.Data.WebApi.SBERecorderService {
    using System;
    
    
    /// <summary>
    /// Represents an SBE recorder
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SBERecorderClient : System.ServiceModel.ClientBase<CalneVo.Interview.Data.WebApi.SBERecorderService.ISBERecorder>, CalneVo.Interview.Data.WebApi.SBERecorderService.ISBERecorder {
        
        public SBERecorderClient() {
        }
        
        public SBERecorderClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SBERecorderClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SBERecorderClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SBERecorderClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <summary>
        /// Controls the recorder to start recording
        /// </summary>
        public void Start() {
            base.Channel.Start();
        }
        
        /// <summary>
        /// Controls the recorder to start recording
        /// </summary>
        public System.Threading.Tasks.Task StartAsync() {
            return base.Channel.StartAsync();
        }
        
        /// <summary>
        /// Controls the recorder to stop recording
        /// </summary>
        public void Stop() {
            base.Channel.Stop();
        }
        
        /// <summary>
        /// Controls the recorder to stop recording
        /// </summary>
        public System.Threading.Tasks.Task StopAsync() {
            return base.Channel.StopAsync();
        }
        
        /// <summary>
        /// True if recording, false otherwise
        /// </summary>
        public bool IsRecording() {
            return base.Channel.IsRecording();
        }
        
        /// <summary>
        /// True if recording, false otherwise
        /// </summary>
        public System.Threading.Tasks.Task<bool> IsRecordingAsync() {
            return base.Channel.IsRecordingAsync();
        }
        
        /// <summary>
        /// recorder app pool
        /// </summary>
        public string get_AppServiceName() {
            return base.Channel.get_AppServiceName();
        }
        
        /// <summary>
        /// recorder app pool
        /// </summary>
        public System.Threading.Tasks.Task<string> get_AppServiceNameAsync() {
            return base.Channel.get_AppServiceNameAsync();
        }
        
        /// <summary>
        /// application path
        /// </summary>
        public string get_AppPath() {
            return base.Channel.get_AppPath();
        }
        
        /// <summary>
        /// application path
        /// </summary>
        public System.Threading.Tasks.Task<string> get_AppPathAsync() {
            return base.Channel.get_AppPathAsync();
        }
        
        /// <summary>
        /// recorder process id
        /// </summary>
        public int get_AppProcessID() {
            return base.Channel.get_AppProcessID();
        }
        
        /// <summary>
        /// recorder process id
        /// </summary>
        public System.Threading.Tasks.Task<int> get_AppProcessIDAsync() {
            return base.Channel.get_AppProcessIDAsync();
        }
        
        /// <summary>
        /// How big each backing file is (in seconds).
        /// </summary>
        public int get_BackingFileDuration() {
            return base.Channel.get_BackingFileDuration();
        }
        
        /// <summary>
        /// How big each backing file is (in seconds).
        /// </summary>
        public System.Threading.Tasks.Task<int> get_BackingFileDurationAsync() {
            return base.Channel.get_BackingFileDurationAsync();
        }
        
        /// <summary>
        /// The minimum number of backing files that are kept.
        /// </summary>
        public int get_MinBackingFiles() {
            return base.Channel.get_MinBackingFiles();
        }
        
        /// <summary>
        /// The minimum number of backing files that are kept.
        /// </summary>
        public System.Threading.Tasks.Task<int> get_MinBackingFilesAsync() {
            return base.Channel.get_MinBackingFilesAsync();
        }
        
        /// <summary>
        /// The maximum number of backing files that can be kept.
        /// </summary>
        public int get_MaxBackingFiles() {
            return base.Channel.get_MaxBackingFiles();
        }
        
        /// <summary>
        /// The maximum number of backing files that can be kept.
        /// </summary>
        public System.Threading.Tasks.Task<int> get_MaxBackingFilesAsync() {
            return base.Channel.get_MaxBackingFilesAsync();
        }
        
        /// <summary>
        /// Sends keepalive message to server
        /// </summary>
        public void KeepAlive() {
            base.Channel.KeepAlive();
        }
        
        /// <summary>
        /// Sends keepalive message to server
        /// </summary>
        public System.Threading.Tasks.Task KeepAliveAsync() {
            return base.Channel.KeepAliveAsync();
        }
        
        /// <summary>
        /// backing filename where LED is mounted
        /// </summary>
        public string get_RecordingFile() {
            return base.Channel.get_RecordingFile();
        }
        
        /// <summary>
        /// backing filename where LED is mounted
        /// </summary>
        public System.Threading.Tasks.Task<string> get_RecordingFileAsync() {
            return base.Channel.get_RecordingFileAsync();
        }
        
        public string get_StubFilePath() {
            return base.Channel.get_StubFilePath();
        }
        
        public System.Threading.Tasks.Task<string> get_StubFilePathAsync() {
            return base.Channel.get_StubFilePathAsync();
        }
        
        /// <summary>
        /// location to show as title.
        /// </summary>
        public string get_Name() {
            return base.Channel.get_Name();
        }
        
        /// <summary>
        /// location to show as title.
        /// </summary>
        public System.Threading.Tasks.Task<string> get_NameAsync() {
            return base.Channel.get_NameAsync();
        }
        
        /// <summary>
        /// Time that recording was started
        /// </summary>
        public System.DateTime get_StartTime() {
            return base.Channel.get_StartTime();
        }
        
        /// <summary>
        /// Time that recording was started
        /// </summary>
        public System.Threading.Tasks.Task<System.DateTime> get_StartTimeAsync() {
            return base.Channel.get_StartTimeAsync();
        }
        
        /// <summary>
        /// Determines if microphone is muted
        /// </summary>
        public bool get_MicrophonesMuted() {
            return base.Channel.get_MicrophonesMuted();
        }
        
        /// <summary>
        /// Determines if microphone is muted
        /// </summary>
        public System.Threading.Tasks.Task<bool> get_MicrophonesMutedAsync() {
            return base.Channel.get_MicrophonesMutedAsync();
        }
        
        /// <summary>
        /// Determines if microphone is muted
        /// </summary>
        public void set_MicrophonesMuted(bool value) {
            base.Channel.set_MicrophonesMuted(value);
        }
        
        /// <summary>
        /// Determines if microphone is muted
        /// </summary>
        public System.Threading.Tasks.Task set_MicrophonesMutedAsync(bool value) {
            return base.Channel.set_MicrophonesMutedAsync(value);
        }
        
        /// <summary>
        /// Tells whether it is possible to mute the microphones reliably
        /// </summary>
        public bool get_CanMuteMicrophones() {
            return base.Channel.get_CanMuteMicrophones();
        }
        
        /// <summary>
        /// Tells whether it is possible to mute the microphones reliably
        /// </summary>
        public System.Threading.Tasks.Task<bool> get_CanMuteMicrophonesAsync() {
            return base.Channel.get_CanMuteMicrophonesAsync();
        }
        
        /// <summary>
        /// Gets the bit rate for the current recording
        /// </summary>
        public long get_RecordingBitRate() {
            return base.Channel.get_RecordingBitRate();
        }
        
        /// <summary>
        /// Gets the bit rate for the current recording
        /// </summary>
        public System.Threading.Tasks.Task<long> get_RecordingBitRateAsync() {
            return base.Channel.get_RecordingBitRateAsync();
        }
        
        /// <summary>
        /// Serial number of current recording file.
        /// </summary>
        public string get_RecordingSerialNumber() {
            return base.Channel.get_RecordingSerialNumber();
        }
        
        /// <summary>
        /// Serial number of current recording file.
        /// </summary>
        public System.Threading.Tasks.Task<string> get_RecordingSerialNumberAsync() {
            return base.Channel.get_RecordingSerialNumberAsync();
        }
        
        /// <summary>
        /// Restarts recorder service if possible
        /// </summary>
        public bool Restart() {
            return base.Channel.Restart();
        }
        
        /// <summary>
        /// Restarts recorder service if possible
        /// </summary>
        public System.Threading.Tasks.Task<bool> RestartAsync() {
            return base.Channel.RestartAsync();
        }
        
        /// <summary>
        /// URI that can be used to directly access the live recording
        /// </summary>
        public string get_LiveClientUri() {
            return base.Channel.get_LiveClientUri();
        }
        
        /// <summary>
        /// URI that can be used to directly access the live recording
        /// </summary>
        public System.Threading.Tasks.Task<string> get_LiveClientUriAsync() {
            return base.Channel.get_LiveClientUriAsync();
        }
        
        /// <summary>
        /// URI that can be used to directly access the playback of the recording
        /// </summary>
        public string get_VodClientUri() {
            return base.Channel.get_VodClientUri();
        }
        
        /// <summary>
        /// URI that can be used to directly access the playback of the recording
        /// </summary>
        public System.Threading.Tasks.Task<string> get_VodClientUriAsync() {
            return base.Channel.get_VodClientUriAsync();
        }
        
        /// <summary>
        /// Instructs the recorder to start recording to the specified file with the given authentication code
        /// </summary>
        public void StartRecording(string recordingFilePath, string authenticationCode, string publishingPoint) {
            base.Channel.StartRecording(recordingFilePath, authenticationCode, publishingPoint);
        }
        
        /// <summary>
        /// Instructs the recorder to start recording to the specified file with the given authentication code
        /// </summary>
        public System.Threading.Tasks.Task StartRecordingAsync(string recordingFilePath, string authenticationCode, string publishingPoint) {
            return base.Channel.StartRecordingAsync(recordingFilePath, authenticationCode, publishingPoint);
        }
        
        /// <summary>
        /// Instructs the recorder to stop recording
        /// </summary>
        public void StopRecording() {
            base.Channel.StopRecording();
        }
        
        /// <summary>
        /// Instructs the recorder to stop recording
        /// </summary>
        public System.Threading.Tasks.Task StopRecordingAsync() {
            return base.Channel.StopRecordingAsync();
        }
        
        /// <summary>
        /// The VOD asset base path.
        /// </summary>
        public string get_VodAssetBasePath() {
            return base.Channel.get_VodAssetBasePath();
        }
        
        /// <summary>
        /// The VOD asset base path.
        /// </summary>
        public System.Threading.Tasks.Task<string> get_VodAssetBasePathAsync() {
            return base.Channel.get_VodAssetBasePathAsync();
        }
        
        /// <summary>
        /// The VOD asset base path.
        /// </summary>
        public void set_VodAssetBasePath(string value) {
            base.Channel.set_VodAssetBasePath(value);
        }
        
        /// <summary>
        /// The VOD asset base path.
        /// </summary>
        public System.Threading.Tasks.Task set_VodAssetBasePathAsync(string value) {
            return base.Channel.set_VodAssetBasePathAsync(value);
        }
    }
}
