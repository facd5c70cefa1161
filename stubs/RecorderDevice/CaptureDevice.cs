// Stand-in for the capture devices behind the recording service (the interview room's camera and
// microphones), a device host that cannot be had here. While a recorder records, ffmpeg (Debian's
// package) writes a test picture and tone in real time to the recording's file, as a .dvr-ms file
// holds them: MPEG-2 video and PCM audio in ASF; stopping ends the file so that its duration can be
// read.
using System.Collections.Generic;
using System.Diagnostics;

namespace RecorderDevice
{
    public static class CaptureDevice
    {
        private static readonly Dictionary<int, Process> captures = new Dictionary<int, Process>();

        public static void Start(int recorderId, string videoFile)
        {
            Stop(recorderId);
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
                "-v error -y -re -f lavfi -i testsrc=size=640x360:rate=30000/1001 -re -f lavfi -i sine=frequency=440:sample_rate=48000 " +
                $"-c:v mpeg2video -b:v 2M -c:a pcm_s16le -f asf \"{videoFile}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
            });
            lock (captures) captures[recorderId] = ffmpeg;
        }

        public static void Stop(int recorderId)
        {
            Process ffmpeg;
            lock (captures)
            {
                if (!captures.TryGetValue(recorderId, out ffmpeg))
                    return;
                captures.Remove(recorderId);
            }
            using (ffmpeg)
            {
                if (!ffmpeg.HasExited)
                {
                    ffmpeg.StandardInput.Write("q");
                    ffmpeg.StandardInput.Flush();
                    if (!ffmpeg.WaitForExit(10000))
                        ffmpeg.Kill();
                }
                ffmpeg.WaitForExit();
            }
        }
    }
}
