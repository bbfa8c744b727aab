// Stands in for WMI's Win32_Product off Windows, where Mono has no WMI: the products are the
// subkeys of the registry's Uninstall key, a product's Name is its DisplayName value, and
// Uninstall deletes the product's key.
using Microsoft.Win32;

using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private const String UninstallKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        private String _szQuery;

        public ManagementObjectSearcher(String query)
        {
            _szQuery = query;
        }

        public List<ManagementObject> Get()
        {
            // Undoes the backslash escaping of the name in "WHERE Name = '...'".
            String name = Regex.Replace(Regex.Match(_szQuery, "WHERE Name = '(.*)'$").Groups[1].Value, @"\\(.)", "$1");
            var products = new List<ManagementObject>();
            foreach (String key in Registry.LocalMachine.OpenSubKey(UninstallKey).GetSubKeyNames())
            {
                if (Registry.LocalMachine.OpenSubKey(UninstallKey + key).GetValue("DisplayName") as String == name)
                {
                    products.Add(new ManagementObject(UninstallKey + key, name));
                }
            }
            return products;
        }
    }

    public class ManagementObject
    {
        private String _szKey;
        private String _szName;

        internal ManagementObject(String key, String name)
        {
            _szKey = key;
            _szName = name;
        }

        public Object this[String property]
        {
            get { return property == "Name" ? _szName : null; }
        }

        public Object InvokeMethod(String methodName, Object[] args)
        {
            // Uninstall: removes the product's key, subkeys and all, and returns WMI's code for success.
            Registry.LocalMachine.DeleteSubKeyTree(_szKey);
            return 0u;
        }
    }
}
