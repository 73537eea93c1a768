/*
 * Finds this software's entry among the machine-wide uninstall records in the registry and starts
 * its uninstaller. Main searches two uninstall key paths in turn through FindUninstallSubkey, then
 * reads the matching entry's UninstallString. It passes that string to SplitExeArgs, which
 * separates the program from its argument string so the program can be started without the shell.
 * The started process is not waited for.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace Uninstall
{
    class Program
    {
        /// <summary>
        /// Matched case-insensitively as a substring of each entry's DisplayName, so the first
        /// entry whose name contains it wins.
        /// </summary>
        static readonly string s_SoftName = "OBDuCAN";

        /// <summary>
        /// Returns an empty array, the program alone, or the program followed by one argument
        /// string that holds everything after it.
        /// </summary>
        static string[] SplitExeArgs(string cmdLine)
        {
            List<string> split = new List<string>();
            string cmdTrim = cmdLine.TrimStart();
            int firstPos = -1;

            // An empty or blank uninstall string names no program.
            if (cmdTrim.Length == 0)
            {
                return split.ToArray();
            }

            if (cmdTrim.Length > 0 && cmdTrim[0] == '\"')
            {
                // The program part keeps its quotes, which Main strips; without a closing quote
                // the whole line is taken as the program.
                if ((firstPos = cmdTrim.IndexOf('\"', 1)) > 0)
                {
                    split.Add(cmdTrim.Substring(0, firstPos + 1));
                    if (cmdTrim.Length > firstPos + 1)
                    {
                        var secStr = cmdTrim.Substring(firstPos + 1);
                        secStr.TrimStart();
                        split.Add(secStr);  //最后是字符串，可能带有引号
                    }
                }
                else
                {
                    split.Add(cmdTrim);
                }
            }
            else if (!File.Exists(cmdTrim) && (firstPos = cmdTrim.IndexOf(' ', 1)) > 0)
            {
                // An unquoted path may contain spaces, as under a program files folder, so the
                // program ends at the first space before which a file stands, else at the first space.
                for (int end = firstPos; end > 0; end = cmdTrim.IndexOf(' ', end + 1))
                {
                    if (File.Exists(cmdTrim.Substring(0, end)))
                    {
                        firstPos = end;
                        break;
                    }
                }
                // The slice also takes the space at firstPos, so TrimEnd removes it.
                split.Add(cmdTrim.Substring(0, firstPos + 1).TrimEnd());
                if (cmdTrim.Length > firstPos + 1)
                {
                    var secStr = cmdTrim.Substring(firstPos + 1);
                    secStr.TrimStart();
                    if (secStr.Length > 0)
                    {
                        split.Add(secStr);  //最后是字符串，可能带有引号
                    }
                }
            }
            else if ((firstPos = cmdTrim.IndexOf('\t', 1)) > 0)
            {
                // Reached when the whole line is an existing file or has no space after its first
                // character; a tab then splits it.
                split.Add(cmdTrim.Substring(0, firstPos + 1).TrimEnd());
                if (cmdTrim.Length > firstPos + 1)
                {
                    var secStr = cmdTrim.Substring(firstPos + 1);
                    secStr.TrimStart();
                    if (secStr.Length > 0)
                    {
                        split.Add(secStr);  //最后是字符串，可能带有引号
                    }
                }
            }
            else
            {
                // A single token, or a whole line that names a file, is the program alone.
                split.Add(cmdTrim);
            }
            return split.ToArray();
        }

        /// <summary>
        /// Returns the first subkey whose DisplayName contains s_SoftName, still open and owned by
        /// the caller, or null if the path is missing or nothing matches.
        /// </summary>
        static RegistryKey FindUninstallSubkey(string subkey)
        {
            RegistryKey foundKey = null;
            // Opened read-only; null when the path does not exist on this machine.
            RegistryKey softwareUninstallSubkey = Registry.LocalMachine.OpenSubKey(subkey, false);
            if (softwareUninstallSubkey != null)
            {
                string[] names = softwareUninstallSubkey.GetSubKeyNames();
                foreach (var item in names)
                {
                    var valSubkey = softwareUninstallSubkey.OpenSubKey(item);
                    if (valSubkey != null)
                    {
                        try
                        {
                            object obj;
                            if ((obj = valSubkey.GetValue("DisplayName")) != null &&
                                obj.ToString().ToLower().Contains(s_SoftName.ToLower()))
                            {
                                foundKey = valSubkey;
                                break;
                            }
                        }
                        catch
                        {
                            // An entry whose value cannot be read is skipped rather than ending
                            // the search.
                            continue;
                        }
                        finally
                        {
                            // Only the matching entry is kept open for the caller.
                            if (foundKey != valSubkey)
                                valSubkey.Close();
                        }
                    }
                }
                softwareUninstallSubkey.Close();
            }

            return foundKey;
        }

        static void Main(string[] args)
        {
            // The native uninstall path is searched first, and the Wow6432Node path only when that
            // yields no match.
            RegistryKey foundKey = null;
            //1 找到软件的安装路径
            //64位系统注册表：HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall
            //32位系统注册表：HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall

            if (((foundKey = FindUninstallSubkey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) != null)
                || ((foundKey = FindUninstallSubkey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall")) != null))
            {
                object objValue;
                //2 找到软件卸载路径
                if ((objValue = foundKey.GetValue("UninstallString")) != null)
                {
                    //3 调用软件卸载程序
                    var exeArgs = SplitExeArgs(objValue.ToString());
                    // A blank UninstallString yields no parts, so nothing is started.
                    if (exeArgs.Length > 0)
                    {
                        // Removes the quotes that the quoted case of SplitExeArgs leaves on the
                        // program path.
                        ProcessStartInfo startInfo = new ProcessStartInfo(exeArgs[0].Trim('\"'));
                        if (exeArgs.Length > 1)
                        {
                            startInfo.Arguments = exeArgs[1];
                        }
                        // The program is started directly rather than through the shell, and Main
                        // returns without waiting for it to exit.
                        startInfo.UseShellExecute = false;
                        Process.Start(startInfo);
                    }
                }
            }
        }
    }
}
