namespace NoahWebIntegration
{
    /// <summary>
    /// Enum PatientRecordTransferInputEnum
    /// </summary>
    public enum PatientRecordTransferInputEnum
    {
        /// <summary>
        /// The patient record transfer
        /// </summary>
        PatientRecordTransfer = 0,
        /// <summary>
        /// The patient record receive
        /// </summary>
        PatientRecordReceive
    } // Enum PatientRecordTransferInputEnum
} // Namespace NoahWebIntegration
