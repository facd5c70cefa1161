/*
 * Reports the first audio stream's channel count and encoding, and whether a file carries H.264
 * video, choosing the method by file extension. DVR-MS files are read in process through a Windows
 * Media sync reader. WTV files are probed by running the ffprobe.exe that sits beside this
 * assembly, with a timeout. Audio results start as two-channel LPCM and change only when a probe
 * returns usable data, so a timed-out ffprobe run leaves those defaults.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ErrorLog;
using CalneVo.Interview.ProcUtils;
using WindowsMediaLib;
using WindowsMediaLib.Defs;

namespace CalneVo.Interview.StreamBufferSrcInfo
{
	public enum AudioEncoding
	{
		PCM,
		LPCM,
		// big-endian LPCM under the names 020's exporters read it by
		PCM_BE = LPCM,
		MuAlaw = LPCM,
		AAC_LOAS_LATM = LPCM
	}

	public struct AudioInfo
	{
		public int channels;
		public AudioEncoding encoding;
	}

	public class StreamBufferSrcInfo
	{

		/// <summary>
		/// Read on every ffprobe run and passed on as the timeout in seconds, so changing it
		/// affects later probes.
		/// </summary>
		public static int ffprobeTimeoutSecs = 60;

		public static async Task<AudioInfo> GetAudioInfoAsync(string filePath, CancellationToken cancel, ErrorLogger logger)
		{
			AudioInfo info = new AudioInfo()
			{
				channels = 2,
				encoding = AudioEncoding.LPCM
			};

			// For example, "rec.Wtv" gives "WTV". A path with no extension gives an empty string
			// and falls through to the defaults.
			string fileType = Path.GetExtension(filePath).Replace(".", "").ToUpper();
			if (fileType == "DVR-MS")
			{
				return DVRMSGetAudioInfo(filePath);
			}
			else if (fileType == "WTV")
			{
				return await WTVGetAudioInfoAsync(filePath, cancel, logger);
			}

			return info;
		}

		private static async Task<AudioInfo> WTVGetAudioInfoAsync(string filePath, CancellationToken cancel, ErrorLogger logger)
		{
			AudioInfo info = new AudioInfo()
			{
				channels = 2,
				encoding = AudioEncoding.LPCM
			};

			// With p=0 and nk=1, compact output is one bare line such as "aac|6": codec name
			// first, then channels.
			string ffprobeArgs = string.Format("-v quiet -select_streams a:0 -show_entries stream=codec_name,channels -of compact=p=0:nk=1  \"{0}\"", filePath);

			try
			{
				ProcessResults result = await RunFFProbeCommandAsync(ffprobeArgs, cancel, logger);

				if (result.StandardOutput.Length > 0)
				{
					string[] fields = result.StandardOutput[0].Split('|');

					if (fields.Length > 1)
					{
						// If parsing fails, TryParse writes 0 into channels.
						int.TryParse(fields[1], out info.channels);
						// Only "pcm_s16le" maps to PCM; any other codec name, such as "ac3",
						// becomes LPCM.
						info.encoding = fields[0] == "pcm_s16le" ? AudioEncoding.PCM : AudioEncoding.LPCM;
					}
				}
			}
			catch (TimeoutException)
			{
			}

			// After a timeout this returns the defaults; other exceptions propagate to the caller.
			return info;
		}

		private static AudioInfo DVRMSGetAudioInfo(string filePath)
		{
			AudioInfo info = new AudioInfo()
			{
				channels = 2,
				encoding = AudioEncoding.LPCM
			};

			WindowsMediaLib.IWMSyncReader wmReader;

			WMUtils.WMCreateSyncReader(IntPtr.Zero, Rights.Playback, out wmReader);
			wmReader.Open(filePath);
			try
			{
				int outputs = 0;
				wmReader.GetOutputCount(ref outputs);

				bool done = false;
				IWMOutputMediaProps pProps = null;
				for (int n = 0; n < outputs; n++)
				{
					wmReader.GetOutputProps(n, ref pProps);

					AMMediaType mediaType = null;
					int iMediaTypeSize = 0;
					// The first call passes no buffer to learn the full size; formatSize is then
					// the trailing format block beyond the AMMediaType struct, and the second call
					// fills it.
					pProps.GetMediaType(mediaType, ref iMediaTypeSize);
					mediaType = new AMMediaType();
					mediaType.formatSize = iMediaTypeSize - Marshal.SizeOf(typeof(AMMediaType));
					pProps.GetMediaType(mediaType, ref iMediaTypeSize);

					// The first non-video output with a WaveEx format decides the result and ends
					// the loop.
					if (mediaType.majorType != MediaType.Video)
					{
						if (mediaType.formatType == FormatType.WaveEx)
						{
							// Matching this subtype GUID means LPCM; any other subtype means PCM.
							info.encoding = mediaType.subType == new Guid("e06d8032-db46-11cf-b4d1-00805f6cbbea") ? AudioEncoding.LPCM : AudioEncoding.PCM;
							var createdWaveFormatEx = new WaveFormatEx();
							Marshal.PtrToStructure<WaveFormatEx>(mediaType.formatPtr, createdWaveFormatEx);
							info.channels = ((WindowsMediaLib.Defs.WaveFormat)createdWaveFormatEx).nChannels;
							done = true;
						}

					}

					// Runs for every output, matched or not, before any break.
					WMUtils.FreeWMMediaType(mediaType);

					if (done)
					{
						break;
					}
				}
			}
			finally
			{
				wmReader.Close();
			}

			return info;
		}

		public static async Task<bool> HasH264VideoAsync(string filePath, CancellationToken cancel, ErrorLogger logger)
		{
			bool hasVideo = false;

			string fileType = Path.GetExtension(filePath).Replace(".", "").ToUpper();
			if (fileType != "DVR-MS")
			{
				// DVR-MS gives false and WTV is probed; any other extension, such as ".mp4", is
				// reported as true without probing.
				hasVideo = fileType == "WTV" ? await WTVHasH264VideoAsync(filePath, cancel, logger) : true;
			}

			return hasVideo;
		}

		private async static Task<bool> WTVHasH264VideoAsync(string filePath, CancellationToken cancel, ErrorLogger logger)
		{
			bool ret = false;
			string ffprobeArgs = "-v quiet -select_streams v:0 -show_entries stream=codec_name -of default=noprint_wrappers=1:nokey=1  \"" + filePath + "\"";

			try
			{
				ProcessResults result = await RunFFProbeCommandAsync(ffprobeArgs, cancel, logger).ConfigureAwait(false);
				// No video stream means empty output and false; otherwise the first line must
				// equal "h264" exactly.
				ret = result.StandardOutput.Length == 0 ? false : result.StandardOutput[0] == "h264";
			}
			catch (TimeoutException)
			{
				ret = false;
			}

			return ret;
		}

		private async static Task<ProcessResults> RunFFProbeCommandAsync(string ffprobeArgs, CancellationToken cancel, ErrorLogger logger)
		{
			// CodeBase is a URI, so the path is unescaped (for example "%20" back to a space)
			// before ffprobe.exe is joined to its directory.
			UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
			return await ProcUtils.ProcUtils.RunCommandWithTimeout(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)), "ffprobe.exe"), ffprobeArgs, cancel, logger, ffprobeTimeoutSecs);
		}
	}
}
