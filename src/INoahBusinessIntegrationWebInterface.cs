using System.ServiceModel;

namespace NoahWebIntegration
{
    /// <summary>
    /// Interface.
    /// </summary>
    [ServiceContract(Namespace = "http://privevex.org")]
    public interface INoahBusinessIntegrationWebInterface
    {
        /// <summary>
        /// Function. Imports data to Noah.
        /// </summary>
        /// <param name="NoahLocation">Noah Location.</param>
        /// <param name="BusinessSystemUserId">Business System User ID.</param>
        /// <param name="data">Data.</param>
        [OperationContract]
        void ImportPatients(string NoahLocation, string BusinessSystemUserId, string data);

        /// <summary>
        /// Function. Updates patients.
        /// </summary>
        /// <param name="OldBusinessSystemPatientId">Old Business System Patient ID.</param>
        /// <param name="BusinessSystemPatientId">Business System Patient ID.</param>
        [OperationContract]
        void PatientUpdate(string OldBusinessSystemPatientId, string BusinessSystemPatientId);

        /// <summary>
        /// Function. Imports configuration settings.
        /// </summary>
        /// <param name="cfgType">Configuration type.</param>
        /// <param name="data">Data.</param>
        [OperationContract]
        void ImportConfigurationSettings(NOAHBSIntegServerDBCore.ConfigurationType cfgType, string data);

        /// <summary>
        /// Function. Does query.
        /// </summary>
        /// <param name="BusinessSystemUserId">Business System User ID.</param>
        /// <param name="data">Data.</param>
        /// <returns>Returns string.</returns>
        [OperationContract]
        string DoQuery(string BusinessSystemUserId, string data);

        /// <summary>
        /// Function. Cancels job.
        /// </summary>
        /// <param name="jobid">Job ID.</param>
        /// <returns>Returns bool.</returns>
        [OperationContract]
        bool CancelJob(string jobid);

        /// <summary>
        /// Function. Halt transmitter in Noah.
        /// </summary>
        /// <param name="bHalt">Boolean to determine if transmitter should be halted.</param>
        [OperationContract]
        void HaltTransmitter(bool bHalt);

        /// <summary>
        /// Function. Gets image of data.
        /// </summary>
        /// <param name="datatypecode">Data type code.</param>
        /// <param name="dataformatcode">Data format code.</param>
        /// <param name="publicdata">Public data.</param>
        /// <param name="height">Height.</param>
        /// <param name="width">Width.</param>
        /// <param name="dpi">Dots per inch (DPI).</param>
        /// <param name="imagetype">Image type.</param>
        /// <param name="regioncode">Region code.</param>
        /// <param name="languagecode">Language code.</param>
        /// <param name="additionalProperties">Additional requested properties.</param>
        /// <returns>Returns string.</returns>
        [OperationContract]
        string GetImageOfData(int datatypecode, int dataformatcode, string publicdata, int height, int width, int dpi, string imagetype, int regioncode, int languagecode, Property[] additionalProperties);

        /// <summary>
        /// Function. Requests Web Services Interoperability Conformance Level.
        /// </summary>
        /// <param name="requestlevel">Request level.</param>
        /// <returns>Returns int.</returns>
        [OperationContract]
        int RequestWSIConformanceLevel(int requestlevel);

        /// <summary>
        /// Function. Resends.
        /// </summary>
        /// <param name="jobid">Job ID.</param>
        /// <returns>Returns bool.</returns>
        [OperationContract]
        bool Resend(string jobid);

        /// <summary>
        /// Function. Status.
        /// </summary>
        /// <param name="jobid">Job ID.</param>
        /// <returns>Returns JobStatus.</returns>
        [OperationContract]
        JobStatus[] Status(string jobid);
    } // Interface INoahBusinessIntegrationWebInterface
} // Namespace NoahWebIntegration
