namespace CalneVo.Interview.DVD
{
    public enum DVDFormats
    {
        /// <summary>
        /// DVDVideo is the first member, so it is the default value when no format is set.
        /// </summary>
        DVDVideo,
        MovDVD,
        Mp4DVD,
        MpgDVD,
        MkvDVD,

        // The names the client (008) uses, on the values they stand for.
        dvdStandard = DVDVideo,
        dvdSpanningMOV = MovDVD,
        dvdSpanningMP4 = Mp4DVD,
        dvdSpanningMKV = MkvDVD
    }
}
