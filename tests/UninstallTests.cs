/*
 * Runs Uninstall.exe under mono, end to end, against a Mono registry kept in files under a
 * temporary folder. The tests check which uninstaller it starts and with what arguments. Entry
 * writes an Uninstall entry in that file layout, and Script makes a shell script that records the
 * arguments it receives. Run starts the exe with MONO_REGISTRY_PATH pointing at the folder, then
 * polls for the record. SoftName is read from a private static field by reflection, so the display
 * names the tests write contain the product's own name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;

public class UninstallTests : IDisposable
{
    const string MainKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    const string WowKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe");
    static readonly string SoftName = (string)Assembly.LoadFrom(Exe).GetType("Uninstall.Program")
        .GetField("s_SoftName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uninstall-tests-" + Guid.NewGuid())).FullName;

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    string Recorded { get { return Path.Combine(dir, "args.txt"); } }

    // Writes an Uninstall entry as Mono's registry keeps it: a lower-cased folder a key, its values in values.xml.
    void Entry(string uninstallKey, string displayName, string uninstallString)
    {
        // Key folders are lower-cased with '/' separators, and a Guid names the entry so entries
        // never collide.
        string key = Path.Combine(dir, "registry", "LocalMachine", uninstallKey.ToLower().Replace('\\', '/'), Guid.NewGuid().ToString());
        Directory.CreateDirectory(key);
        new XElement("values",
            new XElement("value", new XAttribute("name", "DisplayName"), new XAttribute("type", "string"), displayName),
            new XElement("value", new XAttribute("name", "UninstallString"), new XAttribute("type", "string"), uninstallString))
            .Save(Path.Combine(key, "values.xml"));
    }

    // A small uninstaller that records the arguments it got.
    string Script(string folder)
    {
        string script = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, folder)).FullName, "run.sh");
        // Writing to a .tmp file and then renaming it means the file only appears once its content
        // is complete, so Run never reads a partial line.
        File.WriteAllText(script, "#!/bin/sh\necho \"$*\" > \"" + Recorded + ".tmp\" && mv \"" + Recorded + ".tmp\" \"" + Recorded + "\"\n");
        // The entry's UninstallString runs the script directly, so it must be executable.
        Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        return script;
    }

    // Runs Uninstall.exe as a user would; returns what the started uninstaller recorded, or null.
    string Run(int waitMs)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false, RedirectStandardError = true };
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
        using (Process uninstall = Process.Start(start))
        {
            // Reading stderr to the end before WaitForExit keeps a full pipe from blocking the
            // child; any error output fails the test.
            Assert.Equal("", uninstall.StandardError.ReadToEnd());
            uninstall.WaitForExit();
            Assert.Equal(0, uninstall.ExitCode);
        }
        // The uninstaller is started, not waited for.
        for (int waited = 0; waited < waitMs && !File.Exists(Recorded); waited += 100)
            Thread.Sleep(100);
        // Trim removes the newline echo adds.
        return File.Exists(Recorded) ? File.ReadAllText(Recorded).Trim() : null;
    }

    [Theory]
    [InlineData(MainKey, "\"{0}\" /S \"/D=a b\"", "with space", "/S /D=a b")]
    [InlineData(MainKey, "{0} /S /D=dir", "plain", "/S /D=dir")]
    [InlineData(MainKey, "{0} /S /D=dir", "with space", "/S /D=dir")]
    [InlineData(MainKey, "{0}", "with space", "")]
    [InlineData(WowKey, "{0} /S /D=dir", "plain", "/S /D=dir")]
    public void Main_StartsTheProductsUninstallerWithItsArguments(string uninstallKey, string uninstallString, string folder, string arguments)
    {
        // The upper-cased name inside a longer display name is still expected to match.
        Entry(uninstallKey, "The " + SoftName.ToUpper() + " tools", string.Format(uninstallString, Script(folder)));

        Assert.Equal(arguments, Run(10000));
    }

    [Fact]
    public void Main_WithoutTheProductsEntry_StartsNothing()
    {
        Entry(MainKey, "Another product", Script("plain") + " /S");

        // A short wait, since no record is expected to appear.
        Assert.Null(Run(1000));
    }
}
