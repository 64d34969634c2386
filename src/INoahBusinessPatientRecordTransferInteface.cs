using System.ServiceModel;

namespace NoahWebIntegration
{
    /// <summary>
    /// Interface.
    /// </summary>
    [ServiceContract(Namespace = "http://privevex.org")]
    public interface INoahBusinessPatientRecordTransferInteface
    {
        /// <summary>
        /// Function. Expected to return a noah4err-encoded string. On error the return value should always
        /// be null.
        /// </summary>
        /// <param name="BusinessSystemPatientId">Business system (back-end) patient id.</param>
        /// <returns>Returns byte[].</returns>
        [OperationContract]
        byte[] PatientRecordTransfer(string BusinessSystemPatientId);

        /// <summary>
        /// Function. Will be called if the return value of the Transfer function is not empty.
        /// The data in the patientData string will be formatted the same way as the return data 
        /// was when transferring out of Noah.
        /// </summary>
        /// <param name="NoahLocation">Noah location.</param>
        /// <param name="BusinessSystemUserId">Business system (back-end) uer id.</param>
        /// <param name="patientData">Return value from PatientRecordTransfer output from Noah CloudConnect.</param>
        /// <returns>Returns int.</returns>
        [OperationContract]
        int PatientRecordReceive(string NoahLocation, string BusinessSystemUserId, 
                                    byte[] patientData);
    } // Interface INoahBusinessPatientRecordTransferInteface
} // Namespace NoahWebIntegration
