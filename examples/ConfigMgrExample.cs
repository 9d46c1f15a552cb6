/*
 * Each mode returns an exit code: 0 when it runs and 1 for an unknown mode. The file modes take
 * the XML from DTO to response object to a new DTO, so the printed output shows what survives that
 * round trip.
 */
using System;
using System.IO;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO;

namespace Examples
{
    /// <summary>
    /// configmgr enumeration|install|uninstall FILE: reads the response XML and writes it back, as a string and as UTF-8.
    /// configmgr detect [true|false|clear]: sets or clears the override, then runs the ConfigMgr client detection.
    /// </summary>
    public static class ConfigMgrExample
    {
        public static int Run(string[] args)
        {
            if (args[0] == "detect")
            {
                if (args.Length > 1)
                    ConfigMgrDetection.SetOverrideIsXenAppDTClientHandlerInstalled(args[1] == "clear" ? (bool?)null : bool.Parse(args[1]));
                Console.WriteLine("Override: {0}", ConfigMgrDetection.OverrideIsXenAppDTClientHandlerInstalled());
                Console.WriteLine("ConfigMgr client installed: {0}", ConfigMgrDetection.IsConfigMgrClientInstalled());
                return 0;
            }

            // The file is read before the mode is checked, so even an unknown mode needs args[1]
            // to name a readable file.
            string xml = File.ReadAllText(args[1]);
            var stream = new MemoryStream();
            switch (args[0])
            {
                case "enumeration":
                    var read = EnumerationResponseDto.Deserialize(xml);
                    Console.WriteLine("Status: {0}", read.Status);
                    var enumeration = new EnumerationResponseDto(read.ToEnumerationResponse());
                    Console.WriteLine(enumeration.SerializeToUTFLessXml());
                    enumeration.Serialize(stream);
                    break;
                case "install":
                    var install = new InstallResponseDto(InstallResponseDto.Deserialize(xml).ToInstallResponse());
                    Console.WriteLine(install.SerializeToUTFLessXml());
                    install.Serialize(stream);
                    break;
                case "uninstall":
                    var uninstall = new UninstallResponseDto(UninstallResponseDto.Deserialize(xml).ToUninstallResponse());
                    Console.WriteLine(uninstall.SerializeToUTFLessXml());
                    uninstall.Serialize(stream);
                    break;
                default:
                    return 1;
            }
            // ToArray returns every byte written, whatever the stream's position, which sits at
            // the end after writing. StreamReader then decodes those bytes as UTF-8 by default.
            Console.WriteLine(new StreamReader(new MemoryStream(stream.ToArray())).ReadToEnd());
            return 0;
        }
    }
}
