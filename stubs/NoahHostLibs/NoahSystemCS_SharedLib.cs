// Stand-in for the host's shared data library (NoahSystemCS_SharedLib): plain data classes with the
// members that the web-integration library uses.
using System;

namespace NoahSystemCS_SharedLib
{
    public class Noah4Patient
    {
        public int ID { get; set; }
        public Guid PatientGUID { get; set; }
        public string PatientNo { get; set; }
        public short ActivePatient { get; set; }
        public int UserID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public short Gender { get; set; }
        public DateTime BirthDate { get; set; }
        public string Salutation { get; set; }
        public string Title { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string Province { get; set; }
        public string Zip { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string HomePhone { get; set; }
        public string WorkPhone { get; set; }
        public string MobilePhone { get; set; }
        public string SSNumber { get; set; }
        public string EMail { get; set; }
        public string Insurance1 { get; set; }
        public string Insurance2 { get; set; }
        public string Referral { get; set; }
        public string Physician { get; set; }
        public string Other1 { get; set; }
        public string Other2 { get; set; }
        public string BackEndSystemPatientId { get; set; }
    }

    public class Noah4Session
    {
        public int ID { get; set; }
        public int PatientID { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class Noah4Action
    {
        public int ID { get; set; }
        public int SessionID { get; set; }
        public int UserID { get; set; }
        public Guid UserGUID { get; set; }
        public string UserInitials { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public DateTime ActionGroup { get; set; }
        public int ModuleID { get; set; }
        public string Description { get; set; }
        public short DataTypeCode { get; set; }
        public short DataFmtStd { get; set; }
        public short DataFmtExt { get; set; }
        public short DeviceType { get; set; }
        public bool Hidden { get; set; }
        public bool Removed { get; set; }
        public bool IsArchived { get; set; }
        public byte[] PublicBlob { get; set; }
        public byte[] PrivateBlob { get; set; }
    }

    public class Noah4User
    {
        public int ID { get; set; }
        public Guid UserGUID { get; set; }
        public string Initials { get; set; }
        public string Name { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int Rights { get; set; }
        public bool UserActive { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class Noah4PatientModuleSetupData
    {
        public int PatientID { get; set; }
        public int ModuleID { get; set; }
        public byte[] SetupData { get; set; }
    }

    public class Noah4PatientComment
    {
        public int PatientID { get; set; }
        public int Format { get; set; }
        public byte[] Comment { get; set; }
    }

    public class Noah4PatientIdentification
    {
        public int PatientID { get; set; }
        public int ManufactureID { get; set; }
        public string IdentificationData { get; set; }
    }

    public class Noah4PatientData
    {
        public int PatientID { get; set; }
        public int DataType { get; set; }
        public byte[] Data { get; set; }
    }

    public class Noah4Category
    {
        public int id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public int Order { get; set; }
    }

    public class Noah4CategoryReference
    {
        public int CategoryId { get; set; }
        public int PatientId { get; set; }
    }

    public class Noah4SystemCommand
    {
    }

    public enum Noah4NotificationTypeEnum
    {
        CreateJobRequest
    }

    public class Noah4Notification
    {
        public Noah4NotificationTypeEnum NotificationType { get; set; }
    }

    public class Noah4WSIPatientActions
    {
        public int WSIDbId { get; set; }
        public Noah4Patient Noah4Patient { get; set; }
        public Noah4Action[] Noah4Actions { get; set; }
        public byte[] FullPatientImport { get; set; }
    }
}
