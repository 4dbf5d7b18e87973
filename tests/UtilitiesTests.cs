/*
 * Checks the ini lookups by writing the ini file where ReadIniEntry looks, and deletes it after
 * each test.
 */
using System;
using System.IO;
using GalileoSSLClientLibrary;
using Xunit;

namespace SSLClientService.Tests
{
    public class UtilitiesTests : IDisposable
    {
        static readonly string iniPath = Path.Combine(RunningService.Folder, "SSLClient.ini");

        [Fact]
        public void ReadsClientIDAndQueueNameFromIni()
        {
            // Spaces around '=' are trimmed, so "ClientID = DESK42" still gives DESK42.
            File.WriteAllText(iniPath, "[SSLClient]\r\nClientID = DESK42\r\nGidsQueueName=GIDSQ7\r\n");
            Assert.Equal("DESK42", Utilities.FindDesktopClientID());
            Assert.Equal("GIDSQ7", Utilities.FindGidsQueueName());
        }

        [Fact]
        public void NullForMissingFileOrEntry()
        {
            File.Delete(iniPath);
            Assert.Null(Utilities.FindDesktopClientID());

            // The file exists but has no GidsQueueName line, so the lookup loop ends with null.
            File.WriteAllText(iniPath, "[SSLClient]\r\nClientID=DESK42\r\n");
            Assert.Null(Utilities.FindGidsQueueName());
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, removing the file.
            File.Delete(iniPath);
        }
    }
}
