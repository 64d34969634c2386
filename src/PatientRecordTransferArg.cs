using System;

namespace NoahWebIntegration
{
    /// <summary>
    /// This class is used to pass Patient Data and the Business System Patient ID and Noah Location to the function that can
    /// transfer patient records between business systems.
    /// </summary>
    public class PatientRecordTransferArg : EventArgs
    {
        private PatientRecordTransferInputEnum _PatientRecordInputEnum;

        /// <summary>
        /// The patient's Business System ID that can match a patient record on one Business System to another.
        /// </summary>
        public String BusinessSystemPatientId { get; set; }

        /// <summary>
        /// The Noah Location (the BS that does the exporting)
        /// </summary>
        public String NoahLocation { get; set; }

        /// <summary>
        /// The Business System User ID.
        /// </summary>
        public String BusinessSystemUserId { get; set; }

        /// <summary>
        /// The actual data of the patient encoded as a byte array.
        /// </summary>
        public byte[] patientData { get; set; }

        /// <summary>
        /// This is used to indicate whether the function that is handling this record transfer will
        /// import into Noah only or only in SQLiteDB or in both.
        /// </summary>
        public PatientRecordTransferInputEnum PatientRecordInputEnum
        {
            get { return this._PatientRecordInputEnum; }
            set { this._PatientRecordInputEnum = value; }

        }
    }
}
