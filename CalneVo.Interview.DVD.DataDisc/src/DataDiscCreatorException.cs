namespace CalneVo.Interview.DVD
{
    using System;

    /// <summary>
    /// A disc could not be written, e.g. the media in the drive is not ready.
    /// </summary>
    public class DataDiscCreatorException : Exception
    {
        public DataDiscCreatorException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The files added to a data disc are larger than the target media holds.
    /// </summary>
    public class DataDiscCreatorTooMuchDataException : DataDiscCreatorException
    {
        public DataDiscCreatorTooMuchDataException() : base("The files are too large to fit on the disc")
        {
        }
    }
}
