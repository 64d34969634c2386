using NoahSystemCS_SharedLib;

namespace NoahWebIntegration
{
    /// <summary>
    /// Have the extended fields offset, ImportOption, forcedid, which was not in original Noah4Patient class
    /// </summary>
    public class Noah4PatientDirectory:Noah4Patient
    {
        
        public new long offset { get; set; }
        public new NativeImportOptions ImportOption { get; set; }
        public new int forcedid { get; set; }
        public new bool ForceUseThisPatientNo { get; set; }

    }
}
