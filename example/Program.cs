/*
 * Loads the assembly named by the last argument and turns each earlier "/name=value" argument into
 * a parameter of one shared InstallContext. It then runs Install on each exported Installer type
 * marked RunInstaller(true) and prints the entries each one saved in its state.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace InstallHost
{
    /// <summary>
    /// Does the install host's part, as InstallUtil does:
    /// InstallHost.exe /name=value ... path/to/Installer.dll
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Made absolute before it is both loaded and passed on as "assemblypath".
            string assemblyPath = Path.GetFullPath(args[args.Length - 1]);
            InstallContext context = new InstallContext();
            for (int i = 0; i < args.Length - 1; i++)
            {
                int eq = args[i].IndexOf('=');
                // For "/inf=drv.inf", eq is 4, so the key is Substring(1, 3) = "inf" and the value
                // is "drv.inf"; the first character is dropped whatever it is, and an argument
                // without '=' makes Substring throw.
                context.Parameters[args[i].Substring(1, eq - 1)] = args[i].Substring(eq + 1);
            }
            // Set after the loop, so it overrides any "/assemblypath=" argument.
            context.Parameters["assemblypath"] = assemblyPath;

            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (!typeof(Installer).IsAssignableFrom(type) || run == null || !run.RunInstaller)
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                // Each installer gets a fresh state table but shares the context above.
                Hashtable state = new Hashtable();
                installer.Install(state);
                foreach (DictionaryEntry entry in state)
                    Console.WriteLine("{0}: {1}", entry.Key, entry.Value);
            }
        }
    }
}
