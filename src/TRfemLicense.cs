/*
 * Shows the TRfem license state and lets the user replace the stored license key. Process first
 * refuses a key of 1 to 39 characters, then picks the license file path for macOS or Windows. When
 * a key is given and that file already exists, it rewrites the file with the key reduced to digits
 * and lowercase letters. It then queries NativeLicense for the status and lease dates, reads back
 * the first 40 characters of the license file, and reports the versions and load locations of the
 * TRfem and Grasshopper 2 assemblies.
 */
using Eto.Drawing;
using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using static RenteTra.Atoms;

namespace RenteTra
{
    [IoId("00000001-e278-4edd-bdb2-dd083e90f1e8")]
    public sealed class TRfemLicense : Grasshopper2.Components.Component
    {
        public TRfemLicense()
            : base(new Nomen(
                "TRfem - LicenseStatus",
                "Manage your TRfem license status.",
                "TRfem",
                "Utilities"))
        {
        }

        public TRfemLicense(IReader r) : base(r) { }

        protected override void AddInputs(InputAdder inputs)
        {
            // The text input is preset to an empty string, which Process treats as "no new key":
            // it skips both the length check and the file rewrite.
            var licenseInput = inputs.AddText("Your license key", "L", "Your license key to apply",
                Access.Item, Requirement.Optional);
            ((Parameter<string>)licenseInput).Set("");
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddText("License", "", "TRfem license information", Access.Item);
            outputs.AddText("deviceID", "DeviceID", "Your device ID", Access.Item);
            outputs.AddText("license key", "LK", "Your license key if present", Access.Item);
            outputs.AddText("lease start", "LS", "Lease start", Access.Item);
            outputs.AddText("lease end", "LE", "Lease end", Access.Item);
            outputs.AddText("TRfem version", "Ve", "TRfem version", Access.Item);
            outputs.AddText("TRfem loaded from", "Loc", "TRfem assembly location.", Access.Item);
            outputs.AddText("G2 version", "G2Ve", "Grasshopper 2 version", Access.Item);
            outputs.AddText("G2 loaded from", "G2Loc", "G2 assembly location.", Access.Item);
        }

        protected override IIcon IconInternal => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("key", true));

        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out string? licenseKeyFromInput);
            // Keys shorter than 40 characters are refused before any file access; for example, a
            // 12-character paste stops here. Keys of 40 or more characters pass on to sanitising,
            // where other characters are removed.
            if ((licenseKeyFromInput != null) && (licenseKeyFromInput.Length > 0)
                && (licenseKeyFromInput.Length < 40))
            {
                access.AddError("License key error",
                    "You provided a license key but it's only "
                    + licenseKeyFromInput.Length.ToString()
                    + " characters long. We need 40.");
                return;
            }
            string licenseFile = "";
            // The license file sits in a per-user folder whose path depends on the OS. Any
            // platform other than macOS or Windows makes Process throw instead of reporting an
            // error.
            if (System.Runtime.InteropServices.RuntimeInformation
                .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                string homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                licenseFile = Path.Combine(homeDirectory, "Library", "Application Support", "McNeel",
                    "Rhinoceros", "MacPlugIns", "TRfem.lic");
            }
            else if (System.Runtime.InteropServices.RuntimeInformation
                     .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                licenseFile = Environment.ExpandEnvironmentVariables("%appdata%\\TRfem.lic");
            }
            else
            {
                throw new PlatformNotSupportedException("Only Windows and macOS are supported.");
            }

            // Only an existing license file is overwritten. If the file is missing, a supplied key
            // is not written, and Process goes on to report the current state.
            if (licenseKeyFromInput != null && licenseKeyFromInput != "" && File.Exists(licenseFile))
            {
                // The user added a new key, and the license file exists on the file system, so let's
                // replace it with what the user provided. Just keep ascii in the inputted key.
                string sanitisedKey = "";
                for (int i = 0; i < licenseKeyFromInput.Length; i++)
                {
                    var c = licenseKeyFromInput[i];
                    // Keeps only '0'-'9' and 'a'-'z'. The first test limits c to the range
                    // '0'..'z', and the second drops the punctuation and uppercase letters between
                    // '9' and 'a', so "AB-12cd" becomes "12cd".
                    if ((c >= '0' && c <= 'z') && (c <= '9' || c >= 'a'))
                    {
                        sanitisedKey += c;
                    }
                }
                // Opening the StreamWriter replaces the file contents. Any exception while opening
                // or writing is shown as a File IO error and ends Process.
                try
                {
                    StreamWriter sw = new StreamWriter(licenseFile);
                    if (sw == null)
                    {
                        throw new Exception("Could not write to " + licenseFile + " for unkown reasons.");
                    }
                    sw.Write(sanitisedKey);
                    sw.Close();
                }
                catch (System.Exception e)
                {
                    access.AddError("File IO error", e.Message);
                    return;
                }
                // The 40-character rule is applied to the sanitised key, so a 40-character input
                // containing uppercase letters or dashes fails here.
                if (sanitisedKey.Length != 40)
                {
                    access.AddError("License key error",
                        "This key doesn't work ... it must have 40 alphanumeric lowercase letters or digits.");
                    return;
                }
            }

            // NativeLicense is only queried when the native library is loaded. Without it, the
            // outputs stay unset and only this error shows.
            if (!NativeLicense.IsNativeLoaded)
            {
                access.AddError("Dll/dylib not found.",
                    "Can't find poissonvol.dll/dylib or one of its prerequisites!");
                return;
            }

            atoms.Add(new Atom(0, this.GetType().Name));

            (int, string, DateTime, DateTime) a = NativeLicense.GetLicenseInfo();

            // The tuple from GetLicenseInfo supplies the status text in Item2 and the lease start
            // and end dates in Item3 and Item4, which become short-date strings on outputs 3 and
            // 4.
            access.SetItem(0, a.Item2);
            access.SetItem(1, a.Item2);

            if (File.Exists(licenseFile))
            {
                using (StreamReader reader = new StreamReader(licenseFile))
                {
                    // Exactly 40 characters are taken from the file, and any slots not read are
                    // filled with '\0'. Output 2 is therefore a 40-character string even when the
                    // file is shorter.
                    char[] buffer = new char[40];
                    int read = reader.Read(buffer, 0, 40);
                    if (read < 40)
                    {
                        for (int i = read; i < 40; i++)
                        {
                            buffer[i] = '\0';
                        }
                    }
                    access.SetItem(2, new string(buffer));
                }
            }
            else
            {
                access.SetItem(2, "License key file " + licenseFile + " not found");
            }

            access.SetItem(3, a.Item3.ToShortDateString());
            access.SetItem(4, a.Item4.ToShortDateString());

            // Offline state is detected by the substring "offline" in the status text. Only when
            // that substring is absent is the component label taken from
            // NativeLicense.StatusLabel.
            if (a.Item2.Contains("offline"))
            {
                access.AddWarning("Offlines", "Couldn't not access the license server.");
            }
            else
            {
                Label = NativeLicense.StatusLabel;
            }

            // Report TRfem assembly version and location
            access.SetItem(5, typeof(TRfemLicense).Assembly.GetName().Version?.ToString() ?? "0.0.0.0");
            access.SetItem(6, typeof(TRfemLicense).Assembly.Location);

            // Report Grasshopper2 assembly version and location (for deployment diagnostics)
            var g2Assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Grasshopper2", StringComparison.OrdinalIgnoreCase));
            // Grasshopper 2 is found by a case-insensitive name match among the assemblies already
            // loaded in the AppDomain. If none matches, outputs 7 and 8 stay unset.
            if (g2Assembly != null)
            {
                var g2Version = g2Assembly.GetName().Version;
                var g2Location = g2Assembly.Location;
                access.SetItem(7, g2Version?.ToString() ?? "unknown");
                access.SetItem(8, g2Location.ToString());
            }
        }
    }
}
