/*
 * Adds the machine's trusted root certificates to a cacerts PEM file in the user's local Google
 * Drive folder, then restarts the client and shows a result message. Application_Startup closes
 * any running googledrivesync processes and clears the file's read-only flag. It then appends only
 * certificates whose base64 text is not already in the file, and marks the file read-only again.
 * GetRootCertifications sets nfExsist only while it is enumerated, so it must be fully read before
 * that field is checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;

namespace CertGoogleDrive
{
    public partial class App : Application
    {
        /// <summary>
        /// Set when a root certificate's issuer contains the checked text; it chooses which message
        /// is shown.
        /// </summary>
        private bool nfExsist;
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string message = null;
            string path2DriveApp = null;
            string certPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Google\Drive\user_default\";
            string cacertsPath = certPath + @"cacerts";
            try
            {
                // Kill existing instance
                path2DriveApp = KillGoogleInstance();

                if (!Directory.Exists(certPath))
                {
                    Directory.CreateDirectory(certPath);
                }
                else if (File.Exists(cacertsPath) && (File.GetAttributes(cacertsPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // Appending to a read-only file throws, so the flag is cleared first. A newly
                    // created directory cannot already hold the file, hence the else.
                    File.SetAttributes(cacertsPath, default(FileAttributes));
                }
                // ToList runs the lazy iterator now, so nfExsist is set before the message branch
                // below reads it.
                var newCerts = GetRootCertifications().ToList();
                // Check if cacerts exsist
                if (File.Exists(cacertsPath))
                {
                    var exsiting = ParseFileToCert(File.ReadAllLines(cacertsPath));
                    // Existing entries are compared as whole base64 strings, so a certificate
                    // already in the file is not appended again.
                    newCerts = newCerts.Where(x => !exsiting.Contains(x)).ToList();
                }
                // AppendAllText creates the file if it is missing; with no new certificates it
                // appends an empty string.
                File.AppendAllText(cacertsPath, FormatCertifate(newCerts));
                File.SetAttributes(cacertsPath, FileAttributes.ReadOnly);
                if (nfExsist)
                {
                    message = "הצלחה";
                }
                else
                {
                    message = "התעודה של נטפרי לא מותקנת. תצטרכו לחזור על הפעולה אחרי התקנת התעודה";
                }
            }
            catch (Exception)
            {
                // A failure after the client was closed still falls through to restarting it.
                message = "כישלון";
            }
            //Reopen google drive
            if (path2DriveApp != null)
            {
                // Restarts the client from the executable path captured before the kill; null
                // means no client was killed.
                Process.Start(path2DriveApp);
            }
            MessageBox.Show(message, "כלי עזר לסידור גוגל-דרייב בנטפרי", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RightAlign);
            Shutdown();
        }

        private string KillGoogleInstance()
        {
            string path2DriveApp = null;
            // Kill existing instance
            foreach (var current in Process.GetProcessesByName("googledrivesync"))
            {
                try
                {
                    // The path is read before Kill; if MainModule or Kill throws while the process
                    // still runs, the client keeps its old certificates, so the run fails.
                    string path = current.MainModule.FileName;
                    current.Kill();
                    path2DriveApp = path;
                }
                catch (Exception)
                {
                    // A process that already exited is ignored; one still running rethrows, which
                    // aborts the run with the failure message.
                    if (!current.HasExited)
                    {
                        throw;
                    }
                }
            }
            // With several processes, the path of the last one killed is returned.
            return path2DriveApp;
        }

        IEnumerable<string> GetRootCertifications()
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // The store stays open while the caller enumerates, and Close runs only after every
            // item has been read.
            foreach (X509Certificate2 cert in store.Certificates)
            {
                // Check if netfree certificate installed
                if (cert.Issuer.Contains("netfree"))
                {
                    nfExsist = true;
                }
                // Export as base 64
                yield return Convert.ToBase64String(cert.Export(X509ContentType.Cert));
            }
            store.Close();
        }

        private string FormatCertifate(IEnumerable<string> certs)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var cert in certs)
            {
                // Each entry is a PEM block with the whole base64 on a single line, e.g.
                // "-----BEGIN CERTIFICATE-----\nMIIB...\n-----END CERTIFICATE-----\n".
                sb.Append("-----BEGIN CERTIFICATE-----\n");
                sb.Append(cert);
                sb.Append("\n");
                sb.Append("-----END CERTIFICATE-----\n");
            }
            return sb.ToString();
        }

        IEnumerable<string> ParseFileToCert(IEnumerable<string> lines)
        {
            var enumerator = lines.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var line = enumerator.Current;
                // Blank lines, '#' comment lines and marker lines are skipped.
                if (line.Length <= 0 || line[0] == '#' || line[0] == '-')
                {
                    continue;
                }
                StringBuilder sb = new StringBuilder();
                do
                {
                    sb.Append(enumerator.Current);
                } while (enumerator.MoveNext() && !enumerator.Current.StartsWith("-----"));
                yield return sb.ToString();
            }
        }
    }
}
