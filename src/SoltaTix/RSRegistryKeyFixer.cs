/*
 * Grants the Everyone group full control of a key under HKEY_LOCAL_MACHINE, creating the key if
 * needed. It reports the outcome as a bool and logs the reason for any failure.
 */
using Microsoft.Win32;
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SoltaTix
{
    class RSRegistryKeyFixer
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger("SoltaTix");

        public static bool applyWriteAccessForEveryoneinHklm(string key)
        {
            // Resolving the well-known world SID gives the localized account name, which stays
            // correct on non-English Windows. These two lines sit outside the try, so a
            // translation failure throws instead of returning false.
            var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var world = worldSid.Translate(typeof(NTAccount)) as NTAccount;

            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    var rs = regKey.GetAccessControl();
                    // The container inheritance flag makes subkeys created below this key inherit
                    // the rule as well.
                    var rules = new RegistryAccessRule(world.ToString(), RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);
                    rs.AddAccessRule(rules);
                    // AddAccessRule only changes the in-memory security object; nothing takes
                    // effect until it is written back here.
                    regKey.SetAccessControl(rs);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Error("FAILED applying access rights for Everyone in HKLM\\" + key + ", ex=" + ex.Message);
                return false;
            }
        }
    }
}
