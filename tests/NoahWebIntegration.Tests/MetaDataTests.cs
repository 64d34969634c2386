/*
 * Checks that the custom metadata control found beside the library at one start is served again,
 * unchanged, by a later start after the file is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NoahWebIntegration.Tests
{
    [Collection("library")]
    public class MetaDataTests
    {
        private readonly LibraryFixture _lib;

        public MetaDataTests(LibraryFixture lib)
        {
            _lib = lib;
        }

        [Fact]
        public void TheCustomMetaDataControlIsStoredAtTheFirstStartAndServedAtLaterStarts()
        {
            // Any built assembly serves as the control; its file gives the expected version and
            // bytes.
            string control = typeof(Privevex.Noah.ExternalComponents.CreateImageOfAudiogram).Assembly.Location;
            string folder = Path.Combine(_lib.Folder, "metadata");
            Directory.CreateDirectory(folder);

            string[][] starts = SecondStart.Run(s => s.CustomMetaDataOfTwoStarts(folder, control));

            FileVersionInfo version = FileVersionInfo.GetVersionInfo(control);
            Assert.Equal(new[] { "CustomWebMetaDataCtrl.dll", "SignAndExportCtrl",
                string.Format("{0}.{1}.{2}.{3}", version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart),
                Convert.ToBase64String(File.ReadAllBytes(control)) }, starts[0]);
            // The second start runs after the file beside the library is deleted, so equal results
            // show the control came from the store.
            Assert.Equal(starts[0], starts[1]);
        }
    }
}
