/*
 * Creates a short test clip with ffmpeg and probes its audio encoding. It then runs the WAV
 * exporter and the second compressed-audio exporter on the clip and checks that each output file
 * starts with its expected leading bytes. The temporary folder is removed in finally, even when a
 * step fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.AudioExport;
using CalneVo.Interview.StreamBufferSrcInfo;
using Xunit;

namespace ClientApp.Tests
{
    public class AudioExportTests
    {
        // The export dialog's WAV and MP3 choices (DoAudioExport): the source's audio is probed for
        // LPCM, then written by the client's WAV or compressed-audio exporter in the named format.
        [Fact]
        public async Task AudioExport_WritesWavAndWmaFromARecording()
        {
            string dir = Path.Combine(Path.GetTempPath(), "clientapp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string source = Path.Combine(dir, "rec.mkv");
                // Two seconds of test-pattern video as H.264, with a 440 Hz stereo tone at 48 kHz
                // stored as big-endian 16-bit PCM, in Matroska.
                Ffmpeg("-f lavfi -i testsrc=size=160x120:rate=15 -f lavfi -i sine=frequency=440:sample_rate=48000 -ac 2 -t 2 "
                    + $"-c:v libx264 -preset ultrafast -c:a pcm_s16be \"{source}\"");
                var audioInfo = await StreamBufferSrcInfo.GetAudioInfoAsync(source, default, null);
                // The probe result is passed to both exporters as their first argument.
                bool hasLPCM = audioInfo.encoding == AudioEncoding.LPCM;

                string wav = Path.Combine(dir, "out.wav"), wma = Path.Combine(dir, "out.wma");
                using (IAudioExporter exporter = new WAVAudioExporter(false))
                    Assert.Equal(0, exporter.ExportAudio(hasLPCM, source, wav, CancellationToken.None, null));
                using (IAudioExporter exporter = new WMAAudioExporter2(null, false))
                    Assert.Equal(0, exporter.ExportAudio(hasLPCM, source, wma, CancellationToken.None, null));

                // A WAV file begins with the ASCII tag RIFF.
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(wav), 0, 4));
                // Compares the first four bytes of the second output against a fixed signature.
                Assert.Equal(new byte[] { 0x30, 0x26, 0xB2, 0x75 }, new ArraySegment<byte>(File.ReadAllBytes(wma), 0, 4));
                // A source file that does not exist makes the exporter throw
                // AudioExporterException instead of returning a code.
                Assert.Throws<AudioExporterException>(() => new WAVAudioExporter(false).ExportAudio(false, Path.Combine(dir, "none.mkv"), wav, CancellationToken.None, null));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        static void Ffmpeg(string args)
        {
            // ffmpeg shows errors only, reads no stdin and overwrites existing output, so the run
            // never waits on a prompt; a non-zero exit fails the test.
            var psi = new ProcessStartInfo("ffmpeg", "-v error -nostdin -y " + args) { UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
