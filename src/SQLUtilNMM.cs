/*
 * Reads install locations and UI feature switches from the HKLM registry. Both path methods read
 * the same Path value and throw ApplicationException when it is absent. Both Is...Enabled methods
 * read DWORD flags under one subkey and treat a missing key or value as disabled.
 */
using System;
using Microsoft.Win32;

namespace SQLUtilNS
{
    public class SqlUtilNMM
    {
        public const string REG_KEY_NMM_UI_SETTINGS = @"SOFTWARE\Legato\NetWorker\VSSClient";
        public const string REG_VAL_DWORD_SSMS_BACKUP_TAB_ENABLED = "SSMSBackupTabEnabled";
        public const string REG_VAL_DWORD_SSMS_SCRIPT_BUTTON_ENABLED = "SSMSScriptEnabled";
        public const string REGISTRY_KEY_TOPATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Legato\NetWorker";
        public const string REGISTRY_VALUE_PATH = "Path";
        public const string TMP_FOLDER = @"\tmp\";

        /// <summary>
        /// Returns the stored value unchanged, with no trailing backslash added.
        /// </summary>
        public static string GetInstalledBinPath()
        {
            object obj = null;
            obj = Microsoft.Win32.Registry.GetValue(REGISTRY_KEY_TOPATH, REGISTRY_VALUE_PATH, null);
            if (obj == null)
                throw new ApplicationException(Properties.Resources.InstallPathNotFound);
            return obj.ToString();
        }

        public static string GetInstalledConfigPath()
        {
            object obj = null;
            obj = Microsoft.Win32.Registry.GetValue(REGISTRY_KEY_TOPATH, REGISTRY_VALUE_PATH, null);
            if (obj == null)
                throw new ApplicationException(Properties.Resources.InstallPathNotFound);

            string nmmPath = obj as string;
            string folderName = String.Empty;
            // Appends tmp\ to the install path, adding a separator only when one is needed: C:\X
            // becomes C:\X\tmp\, and C:\X\ also becomes C:\X\tmp\.
            if (TMP_FOLDER.StartsWith(@"\"))
            {
                folderName = TMP_FOLDER.Remove(0, 1);
            }
            if (nmmPath.LastIndexOf(@"\") == nmmPath.Length - 1)
            {
                nmmPath += folderName;
            }
            else
            {
                nmmPath += TMP_FOLDER;
            }
            return nmmPath;
        }

        public static bool IsBackupTabEnabled()
        {
            bool status = false;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY_NMM_UI_SETTINGS);
            if (key != null)
            {
                // Convert.ToInt32 of a missing value (null) gives 0, so an absent flag reads as
                // disabled, and any positive value enables the tab.
                int enable = Convert.ToInt32(key.GetValue(REG_VAL_DWORD_SSMS_BACKUP_TAB_ENABLED));
                key.Close();
                if (enable > 0)
                {
                    status = true;
                }
            }
            return status;
        }

        public static bool IsScriptButtonEnabled()
        {
            bool status = false;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY_NMM_UI_SETTINGS);
            if (key != null)
            {
                // Same rule as IsBackupTabEnabled, applied to the script button flag.
                int enable = Convert.ToInt32(key.GetValue(REG_VAL_DWORD_SSMS_SCRIPT_BUTTON_ENABLED));
                key.Close();
                if (enable > 0)
                {
                    status = true;
                }
            }
            return status;
        }

    }
}
