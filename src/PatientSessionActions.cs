using NoahSystemCS_SharedLib;
using System.Collections.Generic;

namespace NoahWebIntegration
{
    /// <summary>
    /// To hold the Patient, Action, and Session
    /// </summary>
    public class PatientSessionActions
    {
        ///<summary>
        /// To hold the Patient
        /// </summary>
        public Noah4Patient Patient { get; set; }

        /// <summary>
        /// To hold the List of Action
        /// </summary>
        public List<Noah4Action> Actions { get; set; }

        /// <summary>
        /// To hold the Session
        /// </summary>
        public Noah4Session Session { get; set; }

        /// <summary>
        /// To hold the bespid
        /// </summary>
        public string Bespid { get; set; }
    }
}
