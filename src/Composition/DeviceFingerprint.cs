/*
 * Reads machine identifiers through WMI once and turns them into a SHA-1 fingerprint that goes
 * into encrypted report records. The disk and processor values are prefixed with the user's domain
 * and name. Each reader falls back to a prefixed StringTable value, or to a StringTable default,
 * when its query throws. GetFingerprint hashes only the disk and MAC values and passes the result
 * to RemoteSettings.Region. The two Format methods put that fingerprint, the caller's numbers and
 * label, the file version, a kind character and the current time into a StringTable format string,
 * then AES-encrypt the result.
 */
using App.Text;
using NLog;
using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Composition
{
    internal static class DeviceFingerprint
    {
        /// <summary>
        /// Runs once before the class is first used, so the WMI queries happen only then and later
        /// hardware changes are not picked up.
        /// </summary>
        static DeviceFingerprint()
        {
            SetDiskId(ReadDiskSerial(StringTable.GetString85()));
            SetProcessorId(ReadProcessorId());
            SetMacAddress(ReadMacAddress());
        }
        static string GetDiskId()
        {
            return DeviceFingerprint.diskId;
        }
        static void SetDiskId(string value)
        {
            DeviceFingerprint.diskId = value;
        }
        static string GetProcessorId()
        {
            return DeviceFingerprint.processorId;
        }
        static void SetProcessorId(string value)
        {
            DeviceFingerprint.processorId = value;
        }
        static string GetMacAddress()
        {
            return DeviceFingerprint.macAddress;
        }
        static void SetMacAddress(string value)
        {
            DeviceFingerprint.macAddress = value;
        }

        /// <summary>
        /// Joins domain and user name with no separator, so domain CORP and user ann give CORPann,
        /// which makes the identifiers differ between accounts on one machine.
        /// </summary>
        static string GetUserPrefix()
        {
            string domain = Environment.UserDomainName;
            string user = Environment.UserName;
            string prefix = domain + user;
            return prefix;
        }

        private static string ReadDiskSerial(string drive)
        {
            try
            {
                // Builds a WMI object path from two StringTable parts around the drive name. Get
                // throws when the object cannot be found, which leads to the fallback below.
                using (ManagementObject managementObject = new ManagementObject(StringTable.GetString86() + drive + StringTable.GetString87()))
                {
                    managementObject.Get();
                    string serialNumber = managementObject[StringTable.GetString88()].ToString();
                    return GetUserPrefix() + serialNumber;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);

                // The fallback calls GetUserPrefix again, which can throw itself, so a second
                // catch returns the plain StringTable default.
                try
                {
                    return GetUserPrefix() + StringTable.GetString89();
                }
                catch (Exception)
                {
                    return StringTable.GetString4();
                }
            }
        }

        private static string ReadProcessorId()
        {
            try
            {
                string processorId = StringTable.GetString4();
                // Stops at the first instance with a non-empty property. When none is found, the
                // last value read is kept, or the default if there were no instances, and a null
                // property makes ToString throw into the catch.
                foreach (ManagementObject mbo in new ManagementClass(StringTable.GetString97()).GetInstances())
                {
                    using (ManagementObject mo = (ManagementObject)mbo)
                        processorId = mo.Properties[StringTable.GetString98()].Value.ToString();

                    if (!string.IsNullOrEmpty(processorId)) break;
                }
                return GetUserPrefix() + processorId;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);

                try
                {
                    return GetUserPrefix() + StringTable.GetString99();
                }
                catch (Exception)
                {
                    return StringTable.GetString4();
                }
            }
        }

        private static string ReadMacAddress()
        {
            try
            {
                string macAddress = StringTable.GetString4();
                // Uses the same first-non-empty scan as ReadProcessorId. A successful result here
                // gets no user prefix, and errors are not logged.
                foreach (ManagementObject mbo in new ManagementClass(StringTable.GetString100()).GetInstances())
                {
                    using (ManagementObject mo = (ManagementObject)mbo)
                        macAddress = mo.Properties[StringTable.GetString101()].Value.ToString();

                    if (!string.IsNullOrEmpty(macAddress)) break;
                }
                return macAddress;
            }
            catch (Exception)
            {
                try
                {
                    return GetUserPrefix() + StringTable.GetString102();
                }
                catch (Exception)
                {
                    return StringTable.GetString4();
                }
            }
        }

        private static string GetFileVersion() => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;

        /// <summary>
        /// Returns the StringTable default without encrypting when no fingerprint exists. Otherwise
        /// it returns the Base64 ciphertext, or an empty string if encryption fails.
        /// </summary>
        internal static string FormatTraceRecord(int first, int second, string label, char kind = 'V')
        {
            string fingerprint = GetFingerprint();

            if (string.IsNullOrEmpty(fingerprint))
                return StringTable.GetString4();

            AesCipher cipher = new AesCipher();
            string record = string.Format(StringTable.GetString103(), first, second, label, GetFileVersion(), kind, DateTime.Now, fingerprint);
            string encrypted = cipher.Encrypt(record);

            Logger.Trace(StringTable.GetString104() + fingerprint);
            // The fingerprint is traced on every call that reaches this point, but the ciphertext
            // is traced only while RemoteSettings.IsReady is set.
            if (RemoteSettings.IsReady) Logger.Trace(encrypted);

            return encrypted;
        }

        /// <summary>
        /// Works like FormatTraceRecord but passes tag and tagValue as two extra format arguments,
        /// uses 'F' as the default kind and does no logging.
        /// </summary>
        internal static string FormatTaggedRecord(int first, int second, string tag, string tagValue, string label, char kind = 'F')
        {
            string fingerprint = GetFingerprint();

            if (string.IsNullOrEmpty(fingerprint))
                return StringTable.GetString4();

            AesCipher cipher = new AesCipher();
            return cipher.Encrypt(string.Format(StringTable.GetString105(), first, second, label, GetFileVersion(), kind, DateTime.Now, fingerprint, tag, tagValue));
        }

        internal static string GetFingerprint()
        {
            // Returns the default when either the disk id or the MAC is null or empty, and in that
            // case RemoteSettings.Region is not called.
            if (string.IsNullOrEmpty(GetDiskId()) || string.IsNullOrEmpty(GetMacAddress())) return StringTable.GetString4();

            using (SHA1 sha1 = SHA1.Create())
            {
                string source = StringTable.GetString106() + GetDiskId() + StringTable.GetString107() + GetMacAddress();
                var hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(source));

                // BitConverter.ToString gives dash-separated hex, which then goes through a
                // StringTable replacement and is lowercased.
                string fingerprint = BitConverter.ToString(hash).Replace(StringTable.GetString55(), StringTable.GetString4()).ToLower();

                // Runs on every successful computation, so building a record also updates
                // RemoteSettings.Region.
                RemoteSettings.Region(fingerprint);

                return fingerprint;
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string diskId;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string processorId;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string macAddress;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
