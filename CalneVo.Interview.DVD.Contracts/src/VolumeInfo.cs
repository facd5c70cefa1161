/*
 * Describes one disc's share of a split job: its name, folders, source file, number, capacity,
 * size and the media time span it covers. All values come from the constructor. Every property
 * except MediaEndTime has a private setter, so after construction only the end of a volume's span
 * can be changed.
 */
namespace CalneVo.Interview.DVD
{
    public class VolumeInfo
    {
        /// <summary>
        /// Arguments are stored as given without checks, so a null path, a zero capacity or an end
        /// before the start passes through unchanged.
        /// </summary>
        public VolumeInfo(
            string volumeName,
            string volumeTargetDir,
            long mediaStartTime,
            long mediaEndTime,
            string sourceFile,
            int volumeNumber,
            long usableDiscCapacityBytes,
            long sizeKB, 
            long sourceDurationRT, 
            string imageSourceDir, 
            string tempDir)
        {
            VolumeName = volumeName;
            VolumeTargetDir = volumeTargetDir;
            MediaStartTime = mediaStartTime;
            MediaEndTime = mediaEndTime;
            SourceFile = sourceFile;
            VolumeNumber = volumeNumber;
            UsableDiscCapacityBytes = usableDiscCapacityBytes;
            SizeKB = sizeKB;
            SourceDurationRT = sourceDurationRT;
            ImageSourceDir = imageSourceDir;
            TempDir = tempDir;
        }

        public long MediaStartTime { get; private set; }

        /// <summary>
        /// The only property with a public setter, so code holding a volume can move where it ends
        /// without rebuilding it.
        /// </summary>
        public long MediaEndTime { get; set; }

        public string VolumeName { get; private set; }

        public string VolumeTargetDir { get; private set; }
        
        public string SourceFile { get; private set; }

        public int VolumeNumber { get; private set; }

        public long UsableDiscCapacityBytes { get; private set; }

        public long SizeKB { get; private set; }

        public long SourceDurationRT { get; private set; }

        public string ImageSourceDir { get; private set; }

        public string TempDir { get; private set; }
    }
}
