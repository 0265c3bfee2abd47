using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RENBEVIA.Shared
{
    /// <summary>
    /// Reads and writes the values of one registry key, SubKey under BaseRegistryKey. No member
    /// throws: a failure is shown in a message box when ShowError is set, and Read then returns
    /// null and the others false.
    /// </summary>
    internal class ModifyRegistry
    {
        private bool showError = false;
        private string subKey = "SOFTWARE\\Obsavio\\Web Security Agent";
        private RegistryKey baseRegistryKey = Registry.LocalMachine;

        public bool ShowError
        {
            get { return showError; }
            set { showError = value; }
        }

        public string SubKey
        {
            get { return subKey; }
            set { subKey = value; }
        }

        public RegistryKey BaseRegistryKey
        {
            get { return baseRegistryKey; }
            set { baseRegistryKey = value; }
        }

        /// <summary>
        /// Returns null when the key or the value is missing.
        /// </summary>
        public string Read(string keyName)
        {
            try
            {
                using (RegistryKey sk = baseRegistryKey.OpenSubKey(subKey))
                {
                    if (sk == null)
                        return null;
                    object value = sk.GetValue(keyName);
                    return (value == null) ? null : value.ToString();
                }
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Reading registry " + keyName);
                return null;
            }
        }

        /// <summary>
        /// Creates the key when it is missing.
        /// </summary>
        public bool Write(string keyName, object value)
        {
            try
            {
                using (RegistryKey sk = baseRegistryKey.CreateSubKey(subKey))
                {
                    sk.SetValue(keyName, value);
                }
                return true;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Writing registry " + keyName);
                return false;
            }
        }

        /// <summary>
        /// Deletes the key keyPath under BaseRegistryKey; a missing key is not an error.
        /// </summary>
        public bool DeleteKey(string keyPath)
        {
            try
            {
                baseRegistryKey.DeleteSubKey(keyPath, false);
                return true;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Deleting SubKey " + keyPath);
                return false;
            }
        }

        /// <summary>
        /// Deletes SubKey with everything below it; a missing key is not an error.
        /// </summary>
        public bool DeleteSubKeyTree()
        {
            try
            {
                baseRegistryKey.DeleteSubKeyTree(subKey, false);
                return true;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Deleting SubKey " + subKey);
                return false;
            }
        }

        /// <summary>
        /// Makes the Administrators group the owner of SubKey, so that a key another installation
        /// left behind can be read and deleted.
        /// </summary>
        public bool TakeOwnership()
        {
            try
            {
                using (RegistryKey sk = baseRegistryKey.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.TakeOwnership))
                {
                    if (sk == null)
                        return false;
                    RegistrySecurity security = new RegistrySecurity();
                    security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                    sk.SetAccessControl(security);
                }
                return true;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Taking ownership of " + subKey);
                return false;
            }
        }

        /// <summary>
        /// Creates SubKey when it is missing and limits it to LocalSystem and the Administrators
        /// group, as it holds the password.
        /// </summary>
        public bool UpdateACL_RegKey()
        {
            try
            {
                using (RegistryKey sk = baseRegistryKey.CreateSubKey(subKey))
                {
                    RegistrySecurity security = new RegistrySecurity();
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    sk.SetAccessControl(security);
                }
                return true;
            }
            catch (Exception e)
            {
                ShowErrorMessage(e, "Updating ACL of " + subKey);
                return false;
            }
        }

        private void ShowErrorMessage(Exception e, string title)
        {
            RENBEVIAUtils.WriteToTestLog(string.Format("{0}: {1}", title, e.Message), true);
            if (showError)
                MessageBox.Show(e.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
