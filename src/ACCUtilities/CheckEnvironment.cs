using System;
using System.IO;
using Microsoft.Win32;

namespace Alririo.CareCenter.ACCUtilities
{
    public enum ModelType
    {
        Unknown,
        Gaming,
        Consumer
    }

    public class CheckEnvironment
    {
        public static CheckEnvironment Instance { get; } = new CheckEnvironment();

        /// <summary>
        /// Gaming when the machine's product family contains "Gaming" (any case), Consumer for any
        /// other family, Unknown when none can be read.
        /// </summary>
        public ModelType CheckModelType()
        {
            string family = null;
            if (OperatingSystem.IsWindows())
            {
                family = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemFamily", null) as string;
            }
            else if (File.Exists("/sys/class/dmi/id/product_family"))
            {
                family = File.ReadAllText("/sys/class/dmi/id/product_family");
            }
            if (family == null)
            {
                return ModelType.Unknown;
            }
            return family.Contains("Gaming", StringComparison.OrdinalIgnoreCase) ? ModelType.Gaming : ModelType.Consumer;
        }
    }
}
