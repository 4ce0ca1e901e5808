// Stand-in for the ASCOM Platform's Profile: each driver's settings under one key of
// Registry.CurrentUser (Mono keeps it in files), so what one process writes the next one reads.
using System;
using Microsoft.Win32;

namespace ASCOM.Utilities
{
    /// <summary>
    /// Stored settings of the drivers of one device type.
    /// </summary>
    public class Profile : IDisposable
    {
        /// <summary>
        /// Device type, such as "FilterWheel"; it names the key the drivers are kept under.
        /// </summary>
        public string DeviceType { get; set; }

        private string KeyName(string driverId, string subKey)
        {
            string name = @"Software\ASCOM\" + DeviceType + @" Drivers\" + driverId;
            return string.IsNullOrEmpty(subKey) ? name : name + @"\" + subKey;
        }

        /// <summary>
        /// Creates the driver's key, with its description as the key's default value.
        /// </summary>
        public void Register(string driverId, string description)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName(driverId, null)))
            {
                key.SetValue(string.Empty, description);
            }
        }

        /// <summary>
        /// Removes the driver's key and all below it.
        /// </summary>
        public void Unregister(string driverId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyName(driverId, null), false);
        }

        public void CreateSubKey(string driverId, string subKey)
        {
            Registry.CurrentUser.CreateSubKey(KeyName(driverId, subKey)).Close();
        }

        public void DeleteSubKey(string driverId, string subKey)
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyName(driverId, subKey), false);
        }

        /// <summary>
        /// The stored value, or defaultValue when none is stored; an empty subKey is the driver's own key.
        /// </summary>
        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName(driverId, subKey)))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? defaultValue : value.ToString();
            }
        }

        public void WriteValue(string driverId, string name, string value)
        {
            WriteValue(driverId, name, value, string.Empty);
        }

        public void WriteValue(string driverId, string name, string value, string subKey)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName(driverId, subKey)))
            {
                key.SetValue(name, value);
            }
        }

        public void Dispose()
        {
        }
    }
}
