// Stand-in for the word processor (taro33.exe) that the add-in starts; not the real program.
//   taro33.exe /install                  registers this folder as the word processor's and the macro folder,
//                                        as the installers of the word processor and the add-in manager would
//   taro33.exe /M/"<macro>" "<document>"  as the translation macro: appends a line naming the macro and the
//                                        language pair that the add-in handed on, and saves the document;
//                                        with no language pair it closes without saving
//   taro33.exe "<document>"              says that it opened the document
using System;
using System.IO;
using Microsoft.Win32;

namespace TaroStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "/install")
            {
                String folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
                using (RegistryKey cr = Registry.LocalMachine.CreateSubKey(@"Software\Justsystem\Common\SETUP\Folder"))
                {
                    cr.SetValue("Taro33", folder);
                }
                using (RegistryKey cr = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DalleTia_Corp\KoryaV20P\AddinManager\FileInformation"))
                {
                    cr.SetValue("AddinFolder", folder);
                    cr.SetValue("Taro_EJ", "TranslateEJ.jsm");
                    cr.SetValue("Taro_JE", "TranslateJE.jsm");
                }
                Console.WriteLine("installed in " + folder);
            }
            else if (args.Length == 2 && args[0].StartsWith("/M/"))
            {
                using (RegistryKey cr = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DalleTia_Corp\KoryaV20P\AddinManager\IchiTaro"))
                {
                    String pair = (String)cr?.GetValue("TransEnginePair");
                    if (!String.IsNullOrEmpty(pair))
                    {
                        File.AppendAllText(args[1], "translated by macro " + args[0].Substring(3) + " with pair " + pair + Environment.NewLine);
                    }
                }
            }
            else if (args.Length == 1)
            {
                Console.WriteLine("opened " + args[0]);
            }
        }
    }
}
