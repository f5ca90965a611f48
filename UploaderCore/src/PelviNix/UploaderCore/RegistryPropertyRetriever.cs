/*
 * Stores settings as values under one key in the local-machine registry hive. It reads strings and
 * DWORD integers, and writes either kind through a key it creates when missing. The Int and DWord
 * accessors share the same storage, so both names reach the same values.
 */
using System;
using Microsoft.Win32;

namespace PelviNix.UploaderCore
{
    public class RegistryPropertyRetriever : IPropertyRetriever
    {
        /// <summary>
        /// Stops at the first required setting that is null, empty or whitespace, and logs its
        /// name.
        /// </summary>
        public bool RequiredFieldsDefined()
        {
            foreach (var field in Constants.REQUIRED_FIELDS)
            {
                if (string.IsNullOrWhiteSpace(GetPelviNixString(field)))
                {
                    PelviNixEventLog.Warn(field + " not yet defined");
                    return false;
                }
            }
            return true;
        }

        public int? GetPelviNixDWord(string key)
        {
            return GetDWord(Constants.PELVINIX_SUBKEY, key);
        }

        public string GetPelviNixString(string key)
        {
            return GetString(Constants.PELVINIX_SUBKEY, key);
        }

        public int? GetPelviNixInt(string key)
        {
            return GetDWord(Constants.PELVINIX_SUBKEY, key);
        }

        private int? GetDWord(string subkey, string key)
        {
            try
            {
                using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(subkey))
                {
                    if (reg != null)
                    {
                        // A missing value or a non-integer one makes this cast throw, and the
                        // catch below turns that into null with a warning.
                        return (int)reg.GetValue(key);
                    }
                }
                return null;
            }
            catch (Exception)
            {
                PelviNixEventLog.Warn("Could not get DWord " + key + " from registry, returning null");
                return null;
            }
        }

        private string GetString(string subkey, string key)
        {
            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(subkey))
            {
                if (reg != null)
                {
                    // A value stored with a non-string type makes this cast throw; unlike
                    // GetDWord, this method does not catch.
                    string value = (string)reg.GetValue(key);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }
            return null;
        }

        public void SetPelviNixDWord(string key, int value)
        {
            SetObject(Constants.PELVINIX_SUBKEY, key, value);
        }

        public void SetPelviNixString(string key, string value)
        {
            SetObject(Constants.PELVINIX_SUBKEY, key, value);
        }

        public void SetPelviNixInt(string key, int value)
        {
            SetPelviNixDWord(key, value);
        }

        private void SetObject(string subkey, string key, object value)
        {
            // CreateSubKey opens the key for writing and creates it if needed; writing to this
            // hive usually needs administrative rights.
            using (RegistryKey reg = Registry.LocalMachine.CreateSubKey(subkey))
            {
                reg.SetValue(key, value);
            }
        }
    }
}
