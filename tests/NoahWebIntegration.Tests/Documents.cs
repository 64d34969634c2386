/*
 * Builds the XML import documents the tests send to the library. Import wraps one patient in the
 * data-exchange envelope, and Action makes one action element to splice into its Actions list.
 * Arguments are concatenated unescaped, so callers can pass ready-made markup.
 */
using System;

namespace NoahWebIntegration.Tests
{
    /// <summary>
    /// Import documents as a business system sends them.
    /// </summary>
    internal static class Documents
    {
        public const string AudiogramData = "<Audiogram xmlns=\"http://www.himsa.com/Measurement/Audiogram\"><Tone>20</Tone></Audiogram>";

        /// <summary>
        /// A null bespid leaves out the BackEndSystemPatientId element, which one refused-document
        /// case relies on. Null actions give an empty Actions element. Gender Female and city
        /// Springfield are fixed here, and the import test checks them after storing.
        /// </summary>
        public static string Import(string bespid, string firstName, string lastName, string actions = null)
        {
            return "<NOAHDataExchange xmlns=\"http://www.privevex.com/XMLWrapper/XMLWrapper\" xmlns:pt=\"http://www.privevex.com/PatientExport/PatientExport\">" +
                "<NoahDataExchangeProtocol><NoahSiteID>BS-SITE</NoahSiteID><TransmissionID>0</TransmissionID>" +
                "<pt:Patients><pt:Patient><pt:PatientGUID>{00000000-0000-0000-0000-000000000000}</pt:PatientGUID>" +
                "<pt:FirstName>" + firstName + "</pt:FirstName><pt:LastName>" + lastName + "</pt:LastName>" +
                "<pt:Gender>Female</pt:Gender><pt:BirthDate>1950-02-03T00:00:00</pt:BirthDate><pt:UserId>ABC</pt:UserId>" +
                "<pt:City>Springfield</pt:City>" +
                (bespid == null ? "" : "<pt:BackEndSystemPatientId>" + bespid + "</pt:BackEndSystemPatientId>") +
                "<pt:Actions>" + (actions ?? "") + "</pt:Actions></pt:Patient></pt:Patients></NoahDataExchangeProtocol></NOAHDataExchange>";
        }

        /// <summary>
        /// publicData goes into PublicData as raw markup, not as text, so the audiogram default
        /// arrives as a child element. An empty string gives an empty PublicData, which the import
        /// test expects to produce no stored action.
        /// </summary>
        public static string Action(string description, string publicData = AudiogramData)
        {
            return "<pt:Action><pt:TypeOfData>Audiogram</pt:TypeOfData><pt:Description>" + description + "</pt:Description>" +
                "<pt:ActionDate>2026-12-01T10:00:00</pt:ActionDate><pt:LastModifiedDate>2026-12-01T10:00:00</pt:LastModifiedDate>" +
                "<pt:UserId>ABC</pt:UserId><pt:PublicData>" + publicData + "</pt:PublicData>" +
                "<pt:ActionGroup>2026-12-01T10:00:00</pt:ActionGroup><pt:DeviceType>0</pt:DeviceType></pt:Action>";
        }
    }
}
