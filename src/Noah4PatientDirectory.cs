using NoahSystemCS_SharedLib;

namespace NoahWebIntegration
{
    /// <summary>
    /// Have the extended fields offset, ImportOption, forcedid, which was not in original Noah4Patient class
    /// </summary>
    public class Noah4PatientDirectory : Noah4Patient
    {
        public long offset { get; set; }

        public NativeImportOptions ImportOption { get; set; }

        public int forcedid { get; set; }

        public bool ForceUseThisPatientNo { get; set; }
    }
}
