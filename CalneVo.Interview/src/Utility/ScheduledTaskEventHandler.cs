namespace CalneVo.Interview.Utility
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Handler used by our events.
    /// </summary>
    public delegate void ScheduledTaskEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Used by create process to start the process in a desktop
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
    public struct StartupInfoEx {
        /// <summary>
        /// The desktop the started process will use.
        /// </summary>
        public string lpDesktop;                
        public string lpTitle;                  
        public int dwX;                         
        public int dwY;                         
        public int dwXSize;                     
        public int dwYSize;                     
        public int dwXCountChars;               
        public int dwYCountChars;               
        public int dwFillAttribute;             
        /// <summary>
        /// The flags select which of the size, position, fill and show fields are honoured.
        /// </summary>
        public int dwFlags;                     
        public Int16 wShowWindow;               
        /// <summary>
        /// FileName, Verb and Arguments come after the process-start fields, so this struct cannot
        /// be passed where a native STARTUPINFO is expected.
        /// </summary>
        public string FileName;
        public string Verb;
        public string Arguments;
    }
}
