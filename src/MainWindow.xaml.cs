using System;
using System.Security;
using Microsoft.Win32;
using System.Windows;
using System.Collections.Generic;
using System.Linq;

namespace ExcelInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public enum ARC
        {
            x64,
            x32
        }

        /// <summary>
        /// Comma-separated with no spaces. Each entry is used as-is as a subkey name under
        /// Software\Microsoft\Office and is also parsed as a number, so every entry must be a valid
        /// number in invariant format.
        /// </summary>
        private string szOfficeRegKeyVersions { get; } = "12.0,14.0,15.0,16.0";
        private string szXll32Bit { get; } = "Nordalix-AddIn.xll";
        private string szXll64Bit { get; } = "Nordalix-AddIn64.xll";
        /// <summary>
        /// Resolved from the working directory at startup, not from the executable's folder, so the
        /// Packages folder must sit under whatever directory the process was started in.
        /// </summary>
        private string szPackagesFolder { get; } = Environment.CurrentDirectory + @"\Packages\";
        /// <summary>
        /// Ends in a backslash so the add-in file names can be appended directly. Example:
        /// "...\Roaming\Microsoft\AddIns\" + szXll64Bit.
        /// </summary>
        private string refFolder { get; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\AddIns\";

        public MainWindow()
        {
            
            InitializeComponent();
        }

        private void btn_chk_Click(object sender, RoutedEventArgs e)
        {

            string szVersions = ChkRegisteredAddIn();
            // An empty result means no listed version has a matching OPEN value, or that an
            // exception was swallowed while checking.
            if( szVersions == "")
                MessageBox.Show("No versions are detected!!");
            else
                MessageBox.Show("Versions detected " + szVersions + " !!");
        }

        private void btn_reg_Click(object sender, RoutedEventArgs e)
        {
            if (CaRegisterAddIn())
                MessageBox.Show("Registered!!");
            else
                MessageBox.Show("Unable to Register!!");

        }

        private void btn_unr_Click(object sender, RoutedEventArgs e)
        {
            if (CaUnRegisterAddIn())
                MessageBox.Show("UnRegistered!!");
            else
                MessageBox.Show("Error Occurred!!");

        }

        private void btn_ex_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CopyXLL(string destination, ARC aRC)
        {
            string sourceFile = szPackagesFolder + (aRC == ARC.x64 ? szXll64Bit : szXll32Bit);
            try
            {
                // Overwrite is enabled so that registering again replaces a file already in the
                // AddIns folder.
                System.IO.File.Copy(sourceFile, destination, true);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool CaRegisterAddIn()
        {
            string szOfficeRegKey = "Software\\Microsoft\\Office\\";
            int iOpenKeyNum;
            double nVersion;
            bool bSuccessRegister = false;
            
            try
            {
                if(szOfficeRegKeyVersions.Length > 0)
                {
                    foreach (string szOfficeVersionKey in szOfficeRegKeyVersions.Split(',').ToList())
                    {
                        // Invariant culture makes "14.0" parse as 14 in every locale. The value is
                        // only used by GetArC for its version threshold.
                        nVersion = double.Parse(szOfficeVersionKey, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                        if (Registry.CurrentUser.OpenSubKey(szOfficeRegKey + szOfficeVersionKey, false) != null)
                        {
                            string szOfficeRegKeyVersion = szOfficeRegKey + szOfficeVersionKey + "\\Excel\\Options";
                            ARC aRC = GetArC(szOfficeVersionKey, nVersion);
                            RegistryKey Options = Registry.CurrentUser.OpenSubKey(szOfficeRegKeyVersion, true);

                            if (Options != null)
                            {
                                string[] names = Options.GetValueNames();
                                bool bRegisteredAddin = false;
                                // -1 means no OPEN value was seen, so the add-in is written as
                                // plain "OPEN". Otherwise it takes the next index. Example: OPEN,
                                // OPEN1 and OPEN2 exist, the highest is 2, so the new value is
                                // OPEN3.
                                int iKeyNumber = -1;
                                string refLocation = refFolder + (aRC == ARC.x32 ? szXll32Bit : szXll64Bit);

                                foreach (string name in names)
                                {
                                    if (name.StartsWith("OPEN"))
                                    {
                                        // For "OPEN" the suffix is empty and TryParse fails,
                                        // giving 0. "OPEN7" gives 7. A non-numeric suffix also
                                        // gives 0.
                                        iOpenKeyNum = int.TryParse(name.Substring(4), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out iOpenKeyNum) ? iOpenKeyNum : 0;
                                        int iKey = name == "OPEN" ? 0 : iOpenKeyNum;
                                        if (iKey > iKeyNumber)
                                            iKeyNumber = iKey;

                                        // A substring match is used because the stored value wraps
                                        // the path, for example /R "C:\...\AddIns\file.xll".
                                        if (Options.GetValue(name).ToString().Contains(refLocation))
                                        {
                                            bRegisteredAddin = true;
                                        }
                                    }
                                }

                                if (bRegisteredAddin == false)
                                {
                                    try
                                    {
                                        // The file is copied before the OPEN value is written, so
                                        // a failed copy adds no registry entry. Returning here
                                        // stops the loop, but versions handled earlier keep their
                                        // entries.
                                        CopyXLL(refLocation, aRC);
                                    }
                                    catch (System.Exception e)
                                    {
                                        // This test matches the English exception text, so under
                                        // other UI languages only the false result is reported.
                                        if (e.Message.Contains("it is being used by another process."))
                                            MessageBox.Show("Please close all Excel windows.", "Access Denied");
                                        Options.Close();
                                        return false;
                                    }

                                    if (iKeyNumber == -1)
                                    {
                                        Options.SetValue("OPEN", "/R \"" + refLocation + "\"");
                                    }
                                    else
                                    {
                                        Options.SetValue("OPEN" + (iKeyNumber + 1).ToString(), "/R \"" + refLocation + "\"");
                                    }

                                    Options.Close();

                                    try
                                    {
                                        // Any failure writing these values is ignored and does not
                                        // affect the registration result.
                                        RegistryKey APIBridgeKey = Registry.CurrentUser.OpenSubKey("Software", true).CreateSubKey("APIBridge");
                                        
                                        APIBridgeKey.SetValue("ExecR1", "0");
                                        APIBridgeKey.SetValue("CycleR2", "0");
                                        APIBridgeKey.Close();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                // This is set for every version that has an Options key, including
                                // ones where the add-in was already present. It stays false only
                                // when no listed version has an Options key.
                                bSuccessRegister = true;

                            }
                            
                        }
                    }
                }
            }
            catch (SecurityException e)
            {
                MessageBox.Show("CaRegisterAddIn SecurityException" + e.Message);
                bSuccessRegister = false;
            }
            catch (UnauthorizedAccessException e)
            {
                MessageBox.Show("CaRegisterAddIn UnauthorizedAccessException" + e.Message);
                bSuccessRegister = false;
            }
            catch (System.Exception e)
            {
                MessageBox.Show("CaRegisterAddIn Exception" + e.Message);
                bSuccessRegister = false;
            }

            if (!bSuccessRegister)
                return false;

            return true;

        }

        public bool CaUnRegisterAddIn()
        {
            string szOfficeRegKey = "Software\\Microsoft\\Office\\";
            bool bFoundRef = false;
            try
            {
                List<string> keyFilters;
               
                // Both bitness files are removed, whichever one was installed.
                string refxll32Location = refFolder + szXll32Bit;
                string refxll64Location = refFolder + szXll64Bit;

                if (szOfficeRegKeyVersions.Length > 0)
                {
                    keyFilters = szOfficeRegKeyVersions.Split(',').ToList();

                    // Deleting the files comes before cleaning the registry. An access failure
                    // aborts the whole unregister. Any other file error is ignored and the
                    // registry cleanup still runs.
                    try
                    {
                        if (System.IO.File.Exists(refxll32Location) == true)
                            System.IO.File.Delete(refxll32Location);
                        if (System.IO.File.Exists(refxll64Location) == true)
                            System.IO.File.Delete(refxll64Location);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        MessageBox.Show("Please close all Excel windows.", "Access Denied");
                        return false;
                    }
                    catch (Exception)
                    { }

                    foreach (string szVersion in keyFilters)
                    {
                        if (Registry.CurrentUser.OpenSubKey(szOfficeRegKey + szVersion, false) != null)
                        {
                            // This is set when a version key exists even if nothing is removed, so
                            // true means "some Office version found" rather than "something
                            // unregistered".
                            bFoundRef = true;
                            string subkeyPath = szOfficeRegKey + szVersion + "\\Excel\\Options";
                            RegistryKey OpenKey = Registry.CurrentUser.OpenSubKey(subkeyPath, true);
                            if (OpenKey != null)
                            {
                                string[] names = OpenKey.GetValueNames();
                                
                                List<string> keyOpens = new List<string>();

                                foreach (string name in names)
                                {
                                    if (name.StartsWith("OPEN"))
                                    {
                                        if (OpenKey.GetValue(name).ToString().Contains(refxll32Location) || OpenKey.GetValue(name).ToString().Contains(refxll64Location))
                                        {
                                            OpenKey.DeleteValue(name);
                                            continue;
                                        }
                                    }
                                    // Every other OPEN value is collected and deleted so it can be
                                    // rewritten below.
                                    if (name.StartsWith("OPEN"))
                                    {
                                        keyOpens.Add(OpenKey.GetValue(name).ToString());
                                        OpenKey.DeleteValue(name);
                                    }
                                }

                                // Remaining OPEN values are renumbered from OPEN in enumeration
                                // order. Example: OPEN (other), OPEN1 (ours), OPEN2 (other) become
                                // OPEN and OPEN1.
                                int i = 0;
                                foreach (string key in keyOpens)
                                {
                                    if(i > 0)
                                        OpenKey.SetValue("OPEN" + i.ToString(), key);
                                    else
                                        OpenKey.SetValue("OPEN", key);
                                    i++;
                                }
                            }
                        }
                        
                    }
                }
            }
            catch (System.Exception)
            { }
            if (!bFoundRef)
                return false;

            return true;
        }

        public string ChkRegisteredAddIn()
        {

            string szOfficeRegKey = "Software\\Microsoft\\Office\\";
            string outVersions = "";

            try
            {
                string refxll32Location = refFolder + szXll32Bit;
                string refxll64Location = refFolder + szXll64Bit;

                if (szOfficeRegKeyVersions.Length > 0)
                {
                    foreach (string szVersion in szOfficeRegKeyVersions.Split(',').ToList())
                    {
                        if (Registry.CurrentUser.OpenSubKey(szOfficeRegKey + szVersion, false) != null)
                        {
                            string subkeyPath = szOfficeRegKey + szVersion + "\\Excel\\Options";
                            RegistryKey OpenKey = Registry.CurrentUser.OpenSubKey(subkeyPath, true);
                            if (OpenKey != null)
                            {
                                string[] names = OpenKey.GetValueNames();

                                foreach (string name in names)
                                {
                                    if (name.StartsWith("OPEN"))
                                    {
                                        if (OpenKey.GetValue(name).ToString().Contains(refxll32Location) || OpenKey.GetValue(name).ToString().Contains(refxll64Location))
                                        {
                                            // The same version can be added twice if two OPEN
                                            // values match, for example both the 32-bit and 64-bit
                                            // file.
                                            outVersions += szVersion + ", ";
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (outVersions != "")
                    {
                        // Removes the trailing ", ", giving for example "14.0, 16.0".
                        outVersions = outVersions.Remove(outVersions.Length - 2, 2);
                    }
                }
            }
            catch (System.Exception)
            {

            }
            return outVersions;
        }

        /// <summary>
        /// Picks the bitness from the Outlook "Bitness" value under HKLM. Versions below 14 are
        /// always treated as x32.
        /// </summary>
        public ARC GetArC(string szOfficeVersionKey, double nVersion)
        {
            ARC aRC = ARC.x32;
            bool bSuccessChkBit;

            if (nVersion >= 14)
            {
                // Uses the 64-bit view on a 64-bit OS regardless of the process bitness, so the
                // key is not redirected for a 32-bit process.
                RegistryKey LocalMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                RegistryKey OutlookKey = LocalMachineKey.OpenSubKey("Software\\Microsoft\\Office\\" + szOfficeVersionKey + "\\Outlook", false);
                bSuccessChkBit = false;

                if (OutlookKey != null)
                {
                    object oBitness = OutlookKey.GetValue("Bitness");
                    if (oBitness != null)
                    {
                        // Only the exact string "x64" selects 64-bit. A missing value or any other
                        // value gives x32.
                        if (oBitness.ToString() == "x64")
                        {
                            aRC = ARC.x64;
                        }
                        else
                        {
                            aRC = ARC.x32;
                        }
                    }
                    else
                        aRC = ARC.x32;

                    bSuccessChkBit = true;
                }
                // Fallback to the 32-bit registry view. This only matters on a 64-bit OS, because
                // on a 32-bit OS the first lookup already used that view.
                if (!bSuccessChkBit)
                {
                    if (Environment.Is64BitOperatingSystem)
                    {
                        LocalMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                        OutlookKey = LocalMachineKey.OpenSubKey("Software\\Microsoft\\Office\\" + szOfficeVersionKey + "\\Outlook", false);
                        if (OutlookKey != null)
                        {
                            object oBitness = OutlookKey.GetValue("Bitness");
                            if (oBitness != null)
                            {
                                if (oBitness.ToString() == "x64")
                                {
                                    aRC = ARC.x64;
                                }
                                else
                                {
                                    aRC = ARC.x32;
                                }
                            }
                            else
                                aRC = ARC.x32;

                            bSuccessChkBit = true;
                        }

                        // If neither view has the Outlook key, the result is x32.
                        if (!bSuccessChkBit)
                            aRC = ARC.x32;
                    }
                    else
                    {
                        aRC = ARC.x32;
                    }

                }
            }
            else
            {
                aRC = ARC.x32;
            }
            return aRC;
        }
    }
}
