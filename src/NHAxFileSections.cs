namespace NoahWebIntegration
{
    /// <summary>
    /// Enum NHAxFileSections
    /// </summary>
    internal enum NHAxFileSections
    {
        /// <summary>
        /// The rootsection.
        /// </summary>
        ROOTSECTION = 0x201,
        /// <summary>
        /// The patientdirectory
        /// </summary>
        PATIENTDIRECTORY = 0x202,
        /// <summary>
        /// The usersection
        /// </summary>
        USERSECTION = 0x203,
        /// <summary>
        /// The micssection
        /// </summary>
        MICSSECTION = 0x204,
        /// <summary>
        /// The patientsection
        /// </summary>
        PATIENTSECTION = 0x205
    } // Enum NHAxFileSections
} // Namespace NoahWebIntegration
