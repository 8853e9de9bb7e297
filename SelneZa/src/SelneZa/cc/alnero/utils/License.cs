/*
 * Wraps device and license queries: the manufacturer and unique ID read from
 * DeviceExtendedProperties, a manufacturer name check, and the marketplace trial flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Info;
using Microsoft.Phone.Marketplace;

namespace SelneZa.cc.alnero.utils
{
    public class License
    {
        private Microsoft.Phone.Marketplace.LicenseInformation _licenseInfo = new Microsoft.Phone.Marketplace.LicenseInformation();
        public string GetManufacturer()
        {
            // Stays empty when the property is unavailable, so CheckNokia finds no match instead
            // of failing on null.
            string Manufacturer = string.Empty;
            object value;
            if (DeviceExtendedProperties.TryGetValue("DeviceManufacturer", out value))
            {
                Manufacturer = value.ToString();
            }
            return Manufacturer;
        }
        public bool CheckNokia()
        {
            string Manufacturer = GetManufacturer();
            // Case-insensitive substring match on the manufacturer name.
            int i = Manufacturer.ToLower().IndexOf("nokia");
            if (i >= 0) return true;
            else return false;
        }
        public byte[] GetDeviceUniqueID()
        {
            // Stays null when the device does not expose the ID, so callers must check for null.
            byte[] result = null;
            object value;
            if (DeviceExtendedProperties.TryGetValue("DeviceUniqueId", out value))
            {
                result = (byte[])value;
            }
            return result;
        }
        public bool IsTrial()
        {
            return _licenseInfo.IsTrial();
        }
    }
}
