using log4net;
using System;
using System.Runtime.Remoting;
using System.ServiceModel;

namespace NoahWebIntegration
{
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  public class NoahPatientRecordTransfer : INoahBusinessPatientRecordTransferInteface
  {
    public delegate byte[] NewPatientRecordTransfer(object obj, PatientRecordTransferArg e);
    public delegate int NewPatientRecordReceived(object obj, PatientRecordTransferArg e);

    public event NewPatientRecordReceived delPatientRecordReceived;
    public event NewPatientRecordTransfer delPatientRecordTransfer;

    /// <summary>
    /// Sends the patient data to the C2B program depending upon the business system id which is received
    /// </summary>
    /// <param name="BusinessSystemPatientId">
    /// is the business system patient id for the patient whose data will be exported. </param>
    public byte[] PatientRecordTransfer(string BusinessSystemPatientId)
    {
      LogWrapper.LogAsDevDebug("PatientRecordTransfer called");
      PatientRecordTransferArg patientDataArg = new PatientRecordTransferArg();
      patientDataArg.BusinessSystemPatientId = BusinessSystemPatientId;
      if (delPatientRecordTransfer != null)
      {
        return delPatientRecordTransfer(new object(), patientDataArg);
      }
      return null;
    }

    /// <summary>
    /// Receives the patient data from the TD4 program into noah
    /// </summary>
    /// <param name="NoahLocation">
    /// is the noah location where the patient was. </param>
    /// <param name="BusinessSystemUserId">
    /// is the business system user which has exported the patient data. </param>
    /// <param name="PatientData">
    /// is the patient data being exported in byte format. </param>
    public int PatientRecordReceive(string NoahLocation, string BusinessSystemUserId, byte[] patientData)
    {
      LogWrapper.LogAsDevDebug("PatientRecordReceived called");
      PatientRecordTransferArg patientDataArg = new PatientRecordTransferArg();
      patientDataArg.BusinessSystemUserId = BusinessSystemUserId;
      patientDataArg.NoahLocation = NoahLocation;
      patientDataArg.patientData = patientData;
      if (delPatientRecordReceived != null)
      {
        return delPatientRecordReceived(new object(), patientDataArg);
      }
      return -1;
    }
  }
}
