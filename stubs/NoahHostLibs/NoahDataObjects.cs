// Stand-in for the host's data-object library (NoahDataObjects): the HIPAA log record, the database
// notification and the licence information that the web-integration library hands to the host.
using System;
using NoahSystemCS_SharedLib;

namespace NoahDataObjects
{
    public enum HIPAAActivityType
    {
        HIPAA_ACTIVITY_TYPE_WSI
    }

    public enum HIPAAActivityInf
    {
        NHAX_PATIENT_EXPORT,
        NHAX_PATIENT_IMPORT,
        NHAX_PATIENT_IMPORT_UPDATE,
        NHAX_PATIENT_IMPORT_MERGE,
        NHAX_PATIENT_MOVE,
        NHAX_ACTION_EXPORT
    }

    public class HIPAALogRec
    {
        public string UserInitials { get; set; }
        public string ComputerName { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public string PatientMiddleName { get; set; }
        public int PatientNo { get; set; }
        public string PatientNoNotId { get; set; }
        public HIPAAActivityType ActivityType { get; set; }
        public HIPAAActivityInf ActivityInf { get; set; }
        public int ActionDataTypeCode { get; set; }
        public int NoahVersionMajorPart { get; set; }
        public int NoahVersionMinorPart { get; set; }
        public int NoahVersionBuildPart { get; set; }
        public int NoahVersionPrivatePart { get; set; }
        public string Notes { get; set; }
    }

    public class DatabaseNotification
    {
        public enum SendOptions
        {
            None
        }

        public SendOptions SendTo { get; set; }
        public Noah4Notification NotificationData { get; set; }
    }

    public class LicenseInfo
    {
        public string N3SerialNumber { get; set; }
        public DateTime? SuspiciousExpireDate { get; set; }
    }
}
