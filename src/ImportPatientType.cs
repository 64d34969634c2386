namespace NoahWebIntegration
{
    /// <summary>
    /// Enum ImportPatientType
    /// </summary>
    public enum ImportPatientType
    {
        /// <summary>
        /// The update
        /// </summary>
        Update = 0,
        /// <summary>
        /// The insert
        /// </summary>
        Insert,
        /// <summary>
        /// The resolve
        /// </summary>
        Resolve,
        /// <summary>
        /// New for patient id integration (used by Resolve, Import).
        /// </summary>
        UpdateIncludingBespid
    } // Enum ImportPatientType
} // Namespace NoahWebIntegration
