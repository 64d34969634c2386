/*
 * Checks that one failed transmit yields one error mail and one report of the counted errors, run
 * in a separate domain against a local SMTP receiver.
 */
using System.IO;
using Xunit;

namespace NoahWebIntegration.Tests
{
    [Collection("library")]
    public class MailTests
    {
        private readonly LibraryFixture _lib;

        public MailTests(LibraryFixture lib)
        {
            _lib = lib;
        }

        [Fact]
        public void AFailedSendIsMailedAtOnceAndCountedByTheSurveillanceTimer()
        {
            string folder = Path.Combine(_lib.Folder, "mail");
            Directory.CreateDirectory(folder);
            using (var mails = new MailReceiver(2526))
            {
                // FailASendWithMail returns once a mail holding "Transmit errors" has arrived or
                // its wait has run out, so the counts are read after that.
                SecondStart.Run(s => { s.FailASendWithMail(folder, 2526, mails); return 0; });

                Assert.Equal(1, mails.CountContaining("Subject: Noah 4 WSI transmit failed"));
                Assert.Equal(1, mails.CountContaining("1 Transmit errors recived"));
            }
        }
    }
}
