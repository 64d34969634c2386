/*
 * Shares the one fixture with the other test classes, so a test that clears the licence sets it
 * back in a finally block, or later tests would meet a refusing library.
 */
using System;
using System.IO;
using System.Linq;
using NOAHBSIntegServerDBCore;
using Xunit;

namespace NoahWebIntegration.Tests
{
    /// <summary>
    /// The start: both services answer, and the licence check refuses and stays in force.
    /// </summary>
    [Collection("library")]
    public class StartTests
    {
        private readonly LibraryFixture _lib;

        public StartTests(LibraryFixture lib)
        {
            _lib = lib;
        }

        [Fact]
        public void BothServicesAnswerACall()
        {
            Assert.NotNull(_lib.Web().Status(""));
            // The transfer service answers an unknown patient id with null rather than a fault.
            Assert.Null(_lib.Transfer().PatientRecordTransfer("nobody-has-this-id"));
        }

        [Fact]
        public void TheLicenceIsRefusedAtTheStartAndLogged()
        {
            Assert.False(_lib.LicensedAtStart);
            // Contains on the list needs a row whose whole message equals the text, not one that
            // merely includes it.
            Assert.Contains("License File", _lib.Sql("SELECT Message FROM OutboxLog WHERE LogType = 'ErrorMessage'"));
        }

        [Fact]
        public void WithoutALicenceTheGatedJobsRefuse()
        {
            _lib.SetLicense(false);
            try
            {
                _lib.Web().ImportPatients("BS-SITE", "bs-user", Documents.Import("UNLICENSED-1", "Una", "Licensed"));
                Assert.Equal(-1, _lib.Db.GetPatientIdByBackEndSystemPatientId("UNLICENSED-1"));
                Assert.Null(_lib.Web().DoQuery("bs-user", "<BESQuery xmlns=\"http://www.privevex.com/BESQuery.xsd\"/>"));
                // A refused receive reaches the client as an exception, while the import and the
                // query above return normally.
                Assert.ThrowsAny<Exception>(() => _lib.Transfer().PatientRecordReceive("BS-SITE", "bs-user", new byte[64]));
            }
            finally
            {
                _lib.SetLicense(true);
            }
        }

        [Fact]
        public void ANewLicenceFileIsReloadedAndStaysRefused()
        {
            File.WriteAllText(Path.Combine(WSILicenseManager.lfPath, "Noah4WSI.lf"), "not a licence");
            try
            {
                // Polls every 200 ms for up to 60 seconds until the flag is false and the reload
                // row with exactly that message has been logged.
                Assert.True(LibraryFixture.WaitFor(() => !_lib.Manager.IsValidLicense &&
                    _lib.Sql("SELECT Message FROM OutboxLog").Contains("License File reload"), 60));
            }
            finally
            {
                _lib.SetLicense(true);
            }
        }
    }
}
