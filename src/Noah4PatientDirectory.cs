using NoahSystemCS_SharedLib;
using CommonUtil;
using CoreUtil;

namespace NoahWebIntegration
{
    public class Noah4PatientDirectory : Noah4Patient
    {
        public long offset { get; set; }

        public NativeImportOptions ImportOption { get; set; }

        public int forcedid { get; set; }

        public bool ForceUseThisPatientNo { get; set; }
    }
}
