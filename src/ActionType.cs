using System;

namespace NoahWebIntegration
{
    /// <summary>
    /// This class is used to display the ActionName on the GUI with the Data Type Code so that when Palette click "Click Here"
    /// data type code can be passed back to the web to indicate the Action the user wants to take.
    /// </summary>
    public class ActionType
    {
        /// <summary>
        /// /// This is displayed on the GUI to indicate to the user what Actions can be taken.
        /// </summary>
        public String ActionName { get; set; }
        /// <summary>
        /// This is the Data Type Code of the Action the user selected which is passed back to the web with an HTTP POST.
        /// This is used by the web user to request a datatype export to the BS.
        /// </summary>
        public short DataTypeCode { get; set; }

    }
}
