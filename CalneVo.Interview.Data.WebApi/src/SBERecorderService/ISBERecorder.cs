namespace CalneVo.Interview.Data.WebApi.SBERecorderService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SBERecorderService.ISBERecorder")]
    public interface ISBERecorder {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/Start", ReplyAction="http://tempuri.org/ISBERecorder/StartResponse")]
        void Start();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/Start", ReplyAction="http://tempuri.org/ISBERecorder/StartResponse")]
        System.Threading.Tasks.Task StartAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/Stop", ReplyAction="http://tempuri.org/ISBERecorder/StopResponse")]
        void Stop();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/Stop", ReplyAction="http://tempuri.org/ISBERecorder/StopResponse")]
        System.Threading.Tasks.Task StopAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/IsRecording", ReplyAction="http://tempuri.org/ISBERecorder/IsRecordingResponse")]
        bool IsRecording();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/IsRecording", ReplyAction="http://tempuri.org/ISBERecorder/IsRecordingResponse")]
        System.Threading.Tasks.Task<bool> IsRecordingAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_AppServiceName", ReplyAction="http://tempuri.org/ISBERecorder/get_AppServiceNameResponse")]
        string get_AppServiceName();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_AppServiceName", ReplyAction="http://tempuri.org/ISBERecorder/get_AppServiceNameResponse")]
        System.Threading.Tasks.Task<string> get_AppServiceNameAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_AppPath", ReplyAction="http://tempuri.org/ISBERecorder/get_AppPathResponse")]
        string get_AppPath();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_AppPath", ReplyAction="http://tempuri.org/ISBERecorder/get_AppPathResponse")]
        System.Threading.Tasks.Task<string> get_AppPathAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_AppProcessID", ReplyAction="http://tempuri.org/ISBERecorder/get_AppProcessIDResponse")]
        int get_AppProcessID();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_AppProcessID", ReplyAction="http://tempuri.org/ISBERecorder/get_AppProcessIDResponse")]
        System.Threading.Tasks.Task<int> get_AppProcessIDAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_BackingFileDuration", ReplyAction="http://tempuri.org/ISBERecorder/get_BackingFileDurationResponse")]
        int get_BackingFileDuration();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_BackingFileDuration", ReplyAction="http://tempuri.org/ISBERecorder/get_BackingFileDurationResponse")]
        System.Threading.Tasks.Task<int> get_BackingFileDurationAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_MinBackingFiles", ReplyAction="http://tempuri.org/ISBERecorder/get_MinBackingFilesResponse")]
        int get_MinBackingFiles();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_MinBackingFiles", ReplyAction="http://tempuri.org/ISBERecorder/get_MinBackingFilesResponse")]
        System.Threading.Tasks.Task<int> get_MinBackingFilesAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_MaxBackingFiles", ReplyAction="http://tempuri.org/ISBERecorder/get_MaxBackingFilesResponse")]
        int get_MaxBackingFiles();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_MaxBackingFiles", ReplyAction="http://tempuri.org/ISBERecorder/get_MaxBackingFilesResponse")]
        System.Threading.Tasks.Task<int> get_MaxBackingFilesAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/KeepAlive", ReplyAction="http://tempuri.org/ISBERecorder/KeepAliveResponse")]
        void KeepAlive();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/KeepAlive", ReplyAction="http://tempuri.org/ISBERecorder/KeepAliveResponse")]
        System.Threading.Tasks.Task KeepAliveAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_RecordingFile", ReplyAction="http://tempuri.org/ISBERecorder/get_RecordingFileResponse")]
        string get_RecordingFile();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_RecordingFile", ReplyAction="http://tempuri.org/ISBERecorder/get_RecordingFileResponse")]
        System.Threading.Tasks.Task<string> get_RecordingFileAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_StubFilePath", ReplyAction="http://tempuri.org/ISBERecorder/get_StubFilePathResponse")]
        string get_StubFilePath();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_StubFilePath", ReplyAction="http://tempuri.org/ISBERecorder/get_StubFilePathResponse")]
        System.Threading.Tasks.Task<string> get_StubFilePathAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_Name", ReplyAction="http://tempuri.org/ISBERecorder/get_NameResponse")]
        string get_Name();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_Name", ReplyAction="http://tempuri.org/ISBERecorder/get_NameResponse")]
        System.Threading.Tasks.Task<string> get_NameAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_StartTime", ReplyAction="http://tempuri.org/ISBERecorder/get_StartTimeResponse")]
        System.DateTime get_StartTime();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_StartTime", ReplyAction="http://tempuri.org/ISBERecorder/get_StartTimeResponse")]
        System.Threading.Tasks.Task<System.DateTime> get_StartTimeAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_MicrophonesMuted", ReplyAction="http://tempuri.org/ISBERecorder/get_MicrophonesMutedResponse")]
        bool get_MicrophonesMuted();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_MicrophonesMuted", ReplyAction="http://tempuri.org/ISBERecorder/get_MicrophonesMutedResponse")]
        System.Threading.Tasks.Task<bool> get_MicrophonesMutedAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/set_MicrophonesMuted", ReplyAction="http://tempuri.org/ISBERecorder/set_MicrophonesMutedResponse")]
        void set_MicrophonesMuted(bool value);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/set_MicrophonesMuted", ReplyAction="http://tempuri.org/ISBERecorder/set_MicrophonesMutedResponse")]
        System.Threading.Tasks.Task set_MicrophonesMutedAsync(bool value);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_CanMuteMicrophones", ReplyAction="http://tempuri.org/ISBERecorder/get_CanMuteMicrophonesResponse")]
        bool get_CanMuteMicrophones();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_CanMuteMicrophones", ReplyAction="http://tempuri.org/ISBERecorder/get_CanMuteMicrophonesResponse")]
        System.Threading.Tasks.Task<bool> get_CanMuteMicrophonesAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_RecordingBitRate", ReplyAction="http://tempuri.org/ISBERecorder/get_RecordingBitRateResponse")]
        long get_RecordingBitRate();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_RecordingBitRate", ReplyAction="http://tempuri.org/ISBERecorder/get_RecordingBitRateResponse")]
        System.Threading.Tasks.Task<long> get_RecordingBitRateAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_RecordingSerialNumber", ReplyAction="http://tempuri.org/ISBERecorder/get_RecordingSerialNumberResponse")]
        string get_RecordingSerialNumber();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_RecordingSerialNumber", ReplyAction="http://tempuri.org/ISBERecorder/get_RecordingSerialNumberResponse")]
        System.Threading.Tasks.Task<string> get_RecordingSerialNumberAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/Restart", ReplyAction="http://tempuri.org/ISBERecorder/RestartResponse")]
        bool Restart();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/Restart", ReplyAction="http://tempuri.org/ISBERecorder/RestartResponse")]
        System.Threading.Tasks.Task<bool> RestartAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_LiveClientUri", ReplyAction="http://tempuri.org/ISBERecorder/get_LiveClientUriResponse")]
        string get_LiveClientUri();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_LiveClientUri", ReplyAction="http://tempuri.org/ISBERecorder/get_LiveClientUriResponse")]
        System.Threading.Tasks.Task<string> get_LiveClientUriAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_VodClientUri", ReplyAction="http://tempuri.org/ISBERecorder/get_VodClientUriResponse")]
        string get_VodClientUri();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_VodClientUri", ReplyAction="http://tempuri.org/ISBERecorder/get_VodClientUriResponse")]
        System.Threading.Tasks.Task<string> get_VodClientUriAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/StartRecording", ReplyAction="http://tempuri.org/ISBERecorder/StartRecordingResponse")]
        void StartRecording(string recordingFilePath, string authenticationCode, string publishingPoint);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/StartRecording", ReplyAction="http://tempuri.org/ISBERecorder/StartRecordingResponse")]
        System.Threading.Tasks.Task StartRecordingAsync(string recordingFilePath, string authenticationCode, string publishingPoint);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/StopRecording", ReplyAction="http://tempuri.org/ISBERecorder/StopRecordingResponse")]
        void StopRecording();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/StopRecording", ReplyAction="http://tempuri.org/ISBERecorder/StopRecordingResponse")]
        System.Threading.Tasks.Task StopRecordingAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_VodAssetBasePath", ReplyAction="http://tempuri.org/ISBERecorder/get_VodAssetBasePathResponse")]
        string get_VodAssetBasePath();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/get_VodAssetBasePath", ReplyAction="http://tempuri.org/ISBERecorder/get_VodAssetBasePathResponse")]
        System.Threading.Tasks.Task<string> get_VodAssetBasePathAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/set_VodAssetBasePath", ReplyAction="http://tempuri.org/ISBERecorder/set_VodAssetBasePathResponse")]
        void set_VodAssetBasePath(string value);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISBERecorder/set_VodAssetBasePath", ReplyAction="http://tempuri.org/ISBERecorder/set_VodAssetBasePathResponse")]
        System.Threading.Tasks.Task set_VodAssetBasePathAsync(string value);
    }
}
