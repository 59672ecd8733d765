/*
 * Exercises the licence gate against a local licence server started on a free loopback port for
 * each test. The licence file lives under the temporary config home that Dialogs sets. The
 * constructor points the product at that server through an environment variable before any command
 * runs, and Dispose stops the server and clears the variable. The tests cover activation through
 * the dialog, direct activation when refused or unreachable, and a stored licence file whose dates
 * have run out.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.UI;
using Sellario.License;
using ValteVex;
using Xunit;

namespace Sellario.Tests
{
    public class LicenseTests : IDisposable
    {
        readonly HttpListener server;

        public LicenseTests()
        {
            // The config home is set first, so any licence file written or read below stays out of
            // the user's settings.
            Dialogs.IsolateConfig();
            int port = FreePort();
            server = Sellario.LicenseServer.LicenseServer.Start(port);
            Environment.SetEnvironmentVariable("SELLARIO_LICENSE_SERVER", $"http://127.0.0.1:{port}");
        }

        public void Dispose()
        {
            server.Stop();
            Environment.SetEnvironmentVariable("SELLARIO_LICENSE_SERVER", null);
        }

        /// <summary>
        /// Port 0 lets the system choose a free loopback port. The listener is stopped at once so
        /// the licence server can bind it.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void LicensedCommandOpensActivationAndIsCancelledWhenTheServerRefusesTheKey()
        {
            Result result;
            // The dialog types a key, clicks Activate and then Cancel. The server's refusal is
            // shown through TaskDialog, which Dialogs captures from console output.
            using (var dialogs = new Dialogs(("Sellario – License Activation", f =>
            {
                Dialogs.Type(f, 0, "SELL-1234-5678");
                Dialogs.Click(f, "Activate");
                Dialogs.Click(f, "Cancel");
            })))
            {
                result = Dialogs.Run(new TrayNumberingCommand(), RevitHost.SampleModel.Build(), 1010);
                Assert.Contains("License: Activation refused: REFUSED", dialogs.Shown);
            }
            Assert.Equal(Result.Cancelled, result);
            // A refused key leaves nothing stored, so validation still reports NotActivated.
            Assert.Equal(LicenseManager.LicenseStatus.NotActivated, LicenseManager.ValidateLicense(out _));
        }

        [Fact]
        public void ActivationStoresNothingWhenRefusedOrWhenTheServerCannotBeReached()
        {
            Assert.False(LicenseManager.Activate("SELL-1234-5678", out string refused));
            Assert.StartsWith("Activation refused", refused);
            Assert.False(LicenseManager.IsActivated());

            // Stopping the server turns the next attempt into a connection failure, which gets its
            // own message.
            server.Stop();
            Assert.False(LicenseManager.Activate("SELL-1234-5678", out string unreachable));
            Assert.StartsWith("Cannot reach the licence server", unreachable);
            Assert.Equal(LicenseManager.LicenseStatus.NotActivated, LicenseManager.ValidateLicense(out _));
        }

        [Fact]
        public void StoredLicencePastItsExpiryOrOfflineTooLongIsRefused()
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "Sellario", "license.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            try
            {
                // The file holds the key, then the expiry date, then a second date. Here both
                // dates are long past, so the licence is expired.
                File.WriteAllLines(file, new[] { "SELL-1234-5678", "2020-01-01", "2020-01-01" });
                using (var dialogs = new Dialogs())
                {
                    // Execute goes through the licence gate, which refuses the expired file and
                    // cancels the command without any dialog step.
                    Assert.Equal(Result.Cancelled, Dialogs.Run(new SelectRacewayByNumberCommand(), RevitHost.SampleModel.Build()));
                    Assert.Contains("License: License expired.", dialogs.Shown);
                }

                server.Stop();
                string inAYear = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd");
                string monthAgo = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd");
                // The expiry is a year ahead, but the third date is 30 days old and the server is
                // down, which gives OfflineExpired.
                File.WriteAllLines(file, new[] { "SELL-1234-5678", inAYear, monthAgo });
                Assert.Equal(LicenseManager.LicenseStatus.OfflineExpired, LicenseManager.ValidateLicense(out DateTime expiry));
                // The expiry date is still returned when the status is OfflineExpired.
                Assert.Equal(DateTime.Today.AddYears(1), expiry);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
