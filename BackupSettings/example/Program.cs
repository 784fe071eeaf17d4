using System;
using System.Xml.Linq;

namespace BackupSettingsExample
{
    /// <summary>
    /// Loads a settings XML file through BackupSettings.xSettings and saves it to a second path,
    /// such as the settings.xml that the backup service reads.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: BackupSettingsExample.exe <input.xml> <settings.xml>");
                return 1;
            }
            BackupSettings.xSettings settings = new BackupSettings.xSettings(XElement.Load(args[0]));
            settings.Save().Save(args[1]);
            return 0;
        }
    }
}
