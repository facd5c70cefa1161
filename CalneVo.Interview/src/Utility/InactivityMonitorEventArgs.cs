/*
 * Event data type with no members, so raising the event is the whole message.
 */
using System;

namespace CalneVo.Interview.Utility
{
    public class InactivityMonitorEventArgs : EventArgs
    {
    }
}
