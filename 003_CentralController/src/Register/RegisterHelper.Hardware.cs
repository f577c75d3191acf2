/*
 * Asks WMI for a hardware serial: the baseboard serial number first, then the processor id,
 * returning the first non-blank trimmed value, or an empty string if neither query gives one.
 */
using System.Management;

namespace CentralController.Register
{
    partial class RegisterHelper
    {
        /// <summary>
        /// This machine's hardware serial: the board's serial number, else the processor's id.
        /// </summary>
        private string _getHarewareSN()
        {
            // The order matters: the processor id is used only when no baseboard row has a
            // non-blank property.
            foreach (string query in new[] { "SELECT SerialNumber FROM Win32_BaseBoard", "SELECT ProcessorId FROM Win32_Processor" })
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        foreach (PropertyData property in item.Properties)
                        {
                            // Null values and values that are only spaces are skipped, so a board
                            // that reports blanks falls through to the processor query.
                            string value = property.Value?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(value))
                            {
                                return value;
                            }
                        }
                    }
                }
            }
            return "";
        }
    }
}
