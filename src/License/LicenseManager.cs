/*
 * Keeps a per-user file of three lines (key, expiry, date of the last successful server contact)
 * and checks it against a licence server named by an environment variable. Validation rejects a
 * malformed or locally expired file before asking the server. With no answer, a licence stays
 * valid for seven days after the last contact; a VALID answer rewrites the file. Activation stores
 * the key only when the server grants it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;

namespace Sellario.License
{
    /// <summary>
    /// A licence is granted only by the licence server (address in SELLARIO_LICENSE_SERVER) on activation,
    /// then stored for the user and revalidated online whenever the server can be reached.
    /// The server answers "VALID yyyy-MM-dd" (the expiry) or a refusal.
    /// </summary>
    public static class LicenseManager
    {
        public enum LicenseStatus
        {
            Valid,
            NotActivated,
            Expired,
            OfflineExpired,
            Invalid
        }

        // Days a stored licence may be used without reaching the licence server.
        private const int OfflineDays = 7;

        private static string LicenseFile =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Sellario",
                "license.dat");

        public static bool IsActivated()
        {
            // Valid also covers offline use within the grace period.
            return ValidateLicense(out _) == LicenseStatus.Valid;
        }

        public static LicenseStatus ValidateLicense(out DateTime expiry)
        {
            expiry = DateTime.MinValue;
            if (!File.Exists(LicenseFile))
                return LicenseStatus.NotActivated;

            // key, expiry, last online check
            string[] stored = File.ReadAllLines(LicenseFile);
            if (stored.Length < 3
                || !DateTime.TryParse(stored[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry)
                || !DateTime.TryParse(stored[2], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime lastOnline))
                return LicenseStatus.Invalid;

            // An expired stored date returns before the server is asked, so a later expiry held by
            // the server is not picked up here.
            if (expiry < DateTime.Today)
                return LicenseStatus.Expired;

            string reply = AskServer("validate", stored[0]);
            // The arithmetic is in whole days: a last contact 10 days ago gives 10 > 7 and
            // OfflineExpired, while exactly 7 days ago is still Valid.
            if (reply == null)
                return (DateTime.Today - lastOnline).TotalDays > OfflineDays
                    ? LicenseStatus.OfflineExpired
                    : LicenseStatus.Valid;

            // A refusal leaves the file as it was, and expiry comes back as DateTime.MinValue.
            if (!IsGranted(reply, out expiry))
                return LicenseStatus.Invalid;

            // Rewriting sets the last-contact date to today, which restarts the seven-day offline
            // allowance.
            Store(stored[0], expiry);
            return expiry < DateTime.Today ? LicenseStatus.Expired : LicenseStatus.Valid;
        }

        public static bool Activate(string key, out string message)
        {
            string reply = AskServer("activate", key);
            if (reply == null)
            {
                message = "Cannot reach the licence server. Check your connection and try again.";
                return false;
            }

            if (!IsGranted(reply, out DateTime expiry))
            {
                message = "Activation refused: " + reply;
                return false;
            }

            Store(key, expiry);
            message = "Sellario is activated until " + expiry.ToString("yyyy-MM-dd") + ".";
            return true;
        }

        private static bool IsGranted(string reply, out DateTime expiry)
        {
            expiry = DateTime.MinValue;
            // Substring(6) skips "VALID "; Trim lets a trailing newline pass, but the date must be
            // exactly yyyy-MM-dd.
            return reply.StartsWith("VALID ")
                && DateTime.TryParseExact(reply.Substring(6).Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry);
        }

        private static void Store(string key, DateTime expiry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
            File.WriteAllLines(LicenseFile, new[]
            {
                key,
                expiry.ToString("yyyy-MM-dd"),
                DateTime.Today.ToString("yyyy-MM-dd")
            });
        }

        /// <summary>The server's answer, or null when no server is set or it cannot be reached.</summary>
        private static string AskServer(string action, string key)
        {
            // When this is unset, every call counts as unreachable: activation fails and
            // validation relies on the stored grace period.
            string server = Environment.GetEnvironmentVariable("SELLARIO_LICENSE_SERVER");
            if (string.IsNullOrWhiteSpace(server))
                return null;

            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    return client.UploadString(
                        server.TrimEnd('/') + "/" + action,
                        "key=" + Uri.EscapeDataString(key ?? "") + "&machine=" + Uri.EscapeDataString(Environment.MachineName));
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
