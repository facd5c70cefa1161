namespace CalneVo.Interview.Data.Entities.Client.Portable.Models {
    /// <summary>
    /// Integration settings.
    /// </summary>
    public class IntegrationInfo {
        /// <summary>
        /// Integration name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Integration mode.
        /// </summary>
        public IntegrationMode Mode { get; set; }

        /// <summary>
        /// Organization name in the integrated system.
        /// </summary>
        public string OrganizationName { get; set; }
    }
}
