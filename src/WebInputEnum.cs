namespace NoahWebIntegration
{
    /// <summary>
    /// Enum WebInputEnum
    /// </summary>
    public enum WebInputEnum
    {
        /// <summary>
        /// The patient import
        /// </summary>
        PatientImport = 0,
        /// <summary>
        /// The patient update
        /// </summary>
        PatientUpdate,
        /// <summary>
        /// The configuration import
        /// </summary>
        ConfigurationImport,
        /// <summary>
        /// The BES query
        /// </summary>
        BesQuery
    } // Enum WebInputEnum
} // Namespace NoahWebIntegration
