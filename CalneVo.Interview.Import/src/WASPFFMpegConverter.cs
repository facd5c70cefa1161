/*
 * Wraps NReco's FFMpegConverter only to expose its command-line builder as a public method, which
 * the importer calls to log the ffmpeg arguments before each conversion.
 */
using NReco.VideoConverter;

namespace CalneVo.Interview.Import
{
    public class WASPFFMpegConverter : FFMpegConverter
    {
        public WASPFFMpegConverter()
        {

        }

        public string ComposeFFMpegCommandLineArgs(string inputFile, string inputFormat, string outputFile, string outputFormat, ConvertSettings settings)
        {
            return base.ComposeFFMpegCommandLineArgs(inputFile, inputFormat, outputFile, outputFormat, settings);
        }
    }
}
