/*
 * One chapter of a title: a source file and its duration, both set by the constructor and settable
 * afterwards.
 */
namespace CalneVo.Interview.DVD
{
    public class DVDChapter
    {
        public string srcFile { get; set; }

        public long Duration { get; set; }

        public DVDChapter(string _srcFile, long duration)
        {
            srcFile = _srcFile;
            Duration = duration;
        }
    }
}
