/*
 * Adapts the COM VU meter callback to a .NET delegate. Each level report arriving through
 * IVUMeterCallback.SetLevelsDb is passed unchanged to the delegate set via AppCallbackDelegate,
 * which must be assigned first.
 */
using Interop.VUMeter;

namespace CalneVo.Interview.WPFMediaKitExtensions.Controls
{
    public class VUMeterCallbackMgr : IVUMeterCallback
    {

        // what you do with callback!
    public delegate void SendLevelsToAppDelegate(int[] levels, uint channels);
    private SendLevelsToAppDelegate sendLevelsFn;

    public VUMeterCallbackMgr()
    {
    }

    public SendLevelsToAppDelegate AppCallbackDelegate
    {       
        set
        {
            sendLevelsFn = value;
        }
    }

    void IVUMeterCallback.SetLevelsDb(int[] levels, uint channels)
    {
        sendLevelsFn(levels, channels);
    }
    }
}
