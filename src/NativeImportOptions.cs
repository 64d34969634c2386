namespace NoahWebIntegration
{
    /// <summary>
    /// Enum NativeImportOptions
    /// </summary>
    public enum NativeImportOptions
    {
        /// <summary>
        /// New datatypes will create new Noah categories, if needed.
        /// </summary>
        New,

        /// <summary>
        /// The replace
        /// </summary>
        Replace,
        // Existing data will be replaced, if a matching data type has been found.
        // Use with caution: Data may become permanently inaccessible when replaced!

        /// <summary>
        /// The merge
        /// </summary>
        Merge,
        // Both datasets will be loaded into the system.
        // Use with caution: This may create a lot of clutter, if the source system
        // retransmits a lot of complete datasets over and over.

        /// <summary>
        /// The skip
        /// </summary>
        Skip
        // Stops the processing of the dataset, and the dataset will be ignored.
    } // Enum NativeImportOptions
} // Namespace NoahWebIntegration
