/*
 * Tests CustomInstaller and SRegistry under Mono, with the registry and WINDIR redirected into a
 * temporary root made once per run by the static constructor. Each test also gets its own folder,
 * which Install passes to the installer as "assemblypath". Install fills the context the way the
 * install host does and returns the saved state, and Log reads the one line the installer logged.
 * The tests check the "inf" state entry, the log line, the browser emulation value, and how
 * SRegistry splits a registry path.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Text.RegularExpressions;
using InstallDrivers;
using Microsoft.Win32;
using Solnemex.Windows;
using Xunit;

public class InstallerTests : IDisposable
{
    const string Emulation = @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";
    /// <summary>
    /// A new Guid for each run, so separate runs never share a registry or driver store.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid());
    static readonly string Store = Path.Combine(Root, "windows", "INF");

    static InstallerTests()
    {
        // Mono reads MONO_REGISTRY_PATH once, at the process's first registry call.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        // Copied INFs are expected under windows\INF of this root, which is created in advance.
        Environment.SetEnvironmentVariable("WINDIR", Path.Combine(Root, "windows"));
        Directory.CreateDirectory(Store);
    }

    // The installer's own folder: the INF is taken from it and the log is written in it.
    readonly string dir = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString())).FullName;

    public void Dispose()
    {
        // Only the test's own folder is removed; the registry under Root stays for the rest of the
        // run.
        Directory.Delete(dir, true);
    }

    // Calls Install as the install host does, with the parameters in the installer's Context.
    Hashtable Install(string inf, string host)
    {
        CustomInstaller installer = new CustomInstaller { Context = new InstallContext() };
        installer.Context.Parameters["inf"] = inf;
        installer.Context.Parameters["host"] = host;
        // The installer's folder is taken from this path, so the relative "inf" name resolves
        // inside dir.
        installer.Context.Parameters["assemblypath"] = Path.Combine(dir, "InstallDrivers.dll");
        Hashtable state = new Hashtable();
        installer.Install(state);
        return state;
    }

    string Log()
    {
        // Each test expects exactly one log line, which holds because every test has a new folder
        // and so a new log.
        return Assert.Single(File.ReadAllLines(Path.Combine(dir, "InstallDrivers.log")));
    }

    [Fact]
    public void Install_CopiesTheInfIntoTheDriverStore()
    {
        string source = Path.Combine(dir, "drv.inf");
        File.WriteAllText(source, "[Version]\r\n; " + dir + "\r\n");

        // On success the entry is "Success|source|copy", split on '|' into three parts.
        string[] saved = ((string)Install("drv.inf", "Host.exe")["inf"]).Split('|');

        Assert.Equal(3, saved.Length);
        Assert.Equal("Success", saved[0]);
        Assert.Equal(source, saved[1]);
        Assert.Equal(Store, Path.GetDirectoryName(saved[2]));
        Assert.Equal(File.ReadAllText(source), File.ReadAllText(saved[2]));
        Assert.Matches("^Normal .* \"drv.inf\" copied on \"" + Regex.Escape(saved[2]) + "\"$", Log());
    }

    [Fact]
    public void Install_MissingInf_SavesErrorAndLogsTheSystemMessage()
    {
        Hashtable state = Install("missing.inf", "Host.exe");

        // On failure there are only two parts, and the source path is still made absolute.
        Assert.Equal("Error|" + Path.Combine(dir, "missing.inf"), state["inf"]);
        Assert.Matches("^Warning .* No such file or directory$", Log());
    }

    [Theory]
    [InlineData(null, 8000)]
    [InlineData(7000, 8000)]
    [InlineData(11000, 11000)]
    public void Install_RaisesTheHostsBrowserEmulation(int? before, int after)
    {
        // A new value name for each case, since the registry persists across tests within the run.
        string host = Guid.NewGuid() + ".exe";
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Emulation))
            if (before != null)
                key.SetValue(host, before.Value);

        // The INF is missing on purpose: the emulation value is expected to change even when the
        // copy fails.
        Install("missing.inf", host);

        // Absent and 7000 both become 8000 while 11000 stays, so the value is raised to 8000 but
        // never lowered.
        Assert.Equal(after, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + Emulation, host, null));
    }

    [Fact]
    public void Install_WithoutTheEmulationKey_CreatesNothing()
    {
        // false means no exception is thrown when the key is already absent.
        Registry.LocalMachine.DeleteSubKeyTree(Emulation, false);

        Install("missing.inf", "Host.exe");

        Assert.Null(Registry.LocalMachine.OpenSubKey(Emulation));
    }

    [Fact]
    public void SRegistry_SplitsThePathAndNamesItsHive()
    {
        string hive;
        string[] keys;
        // Leading, trailing and doubled backslashes yield no empty key names.
        SRegistry.Split(@"\HKEY_USERS\\A\B\", out hive, out keys);
        Assert.Equal("HKEY_USERS", hive);
        Assert.Equal(new[] { "A", "B" }, keys);
        SRegistry.Split("HKEY_USERS", out hive, out keys);
        // A bare hive name gives null keys, not an empty array.
        Assert.Null(keys);

        RegistryHive found;
        // Hive names match without regard to case, but abbreviations are rejected.
        Assert.True(SRegistry.GetHive("hkey_local_machine", out found));
        Assert.Equal(RegistryHive.LocalMachine, found);
        Assert.False(SRegistry.GetHive("HKLM", out found));
    }
}
