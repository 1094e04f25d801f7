/*
 * Keeps a usage count in one registry value by moving it through the fixed Guids list.
 * IncreaseCounter advances the value by one step, and IsFreeLimitExpired reports whether the value
 * has left that list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace LorreTro.Migration.EasyConvertor.Tools
{
    public static class ConverterdVMCounter
    {
        public const string ZeroGuid = "1C439BDF-0CEC-4A7D-85B1-1DC6368B5D1D";
        const string _guid = "guid";
        
        private static RegistryKey GetKey()
        {
            return Registry.LocalMachine.OpenSubKey("software", true).CreateSubKey("galtavex").CreateSubKey("v2v");
        }
        
        public static List<string> Guids = new List<string> { "1C439BDF-0CEC-4A7D-85B1-1DC6368B5D1D", "5EA4BD32-4953-4B38-AAE7-AEB59D998492", "B26DE1A0-2B1D-42A5-8F5E-492979A3D178" };
        
        public static void IncreaseCounter()
        {
            var key = GetKey();
            string guid = key.GetValue(_guid)?.ToString();

            int index = Guids.IndexOf(guid);
            // Index 0 moves to 1, and index 1 moves to 2. An absent value gives IndexOf -1, so the
            // first entry is written. From the last entry, a fresh random uppercase GUID is
            // written, and the list does not contain it.
            if (index < Guids.Count - 1)
            {
                key.SetValue(_guid, Guids[index + 1]);
            }
            else
            {
                //Limit is expired
                key.SetValue(_guid, Guid.NewGuid().ToString().ToUpper());
            }
        }
        
        public static bool IsFreeLimitExpired()
        {
            RegistryKey key = GetKey();
            string guid = key.GetValue(_guid)?.ToString();
            return !Guids.Contains(guid);
        }
    }
}
