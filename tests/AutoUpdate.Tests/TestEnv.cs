/*
 * Sets up the shared environment for the update program's xunit tests. It reads the server URL and
 * folder from environment variables and points the program's settings file at them. Its helpers
 * wipe per-test state, publish a releases.json, read install reports and compile small installer
 * executables. The static constructor writes the settings once, before any member is used, and
 * Reset is meant to run before each test. Parallel test runs are turned off for the whole assembly
 * because every test shares these files, the registry and the HttpBLL singleton.
 */
using AutoUpdate.BLL;
using AutoUpdate.Utils;
using Microsoft.CSharp;
using Microsoft.Win32;
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdate.Tests
{
    /// <summary>
    /// The stand-ins that tests/run.sh starts: the update server (UPDATE_SERVER_URL, serving UPDATE_SERVER_DIR),
    /// chrony on 127.0.0.1, and the registry under MONO_REGISTRY_PATH.
    /// </summary>
    static class TestEnv
    {
        public static readonly string ServerUrl = Environment.GetEnvironmentVariable("UPDATE_SERVER_URL");
        public static readonly string ServerDir = Environment.GetEnvironmentVariable("UPDATE_SERVER_DIR");
        /// <summary>
        /// If UPDATE_SERVER_DIR is unset, Path.Combine throws here and the type fails to
        /// initialize.
        /// </summary>
        public static readonly string InstallsLog = Path.Combine(ServerDir, "installs.log");
        public static readonly string InstallerLog = Path.Combine(ConstString.BasePath, "installer.log");

        static TestEnv()
        {
            // ServerUrl is joined without a separator, so it must end with "/".
            WriteConfig(ServerUrl + "api/UpdateCheck");
        }

        /// <summary>The program's settings file, pointed at the stand-ins.</summary>
        public static void WriteConfig(string updateCheckApi)
        {
            // The whole file is overwritten, so each call replaces every earlier setting.
            File.WriteAllText(XmlConstString.ExeConfigFilePath,
                "<configuration><appSettings>" +
                "<add key=\"UpdateCheckApi\" value=\"" + updateCheckApi + "\" />" +
                "<add key=\"AutoUpdateExeAddr\" value=\"" + ServerUrl + "EvletiaUpdate.exe\" />" +
                "<add key=\"NtpServer\" value=\"127.0.0.1\" />" +
                "</appSettings></configuration>");
        }

        /// <summary>Fresh storage, update folder, reports, registry and request for each test.</summary>
        public static void Reset()
        {
            foreach (var file in new[] { ConstString.StorageFileName, InstallsLog, InstallerLog })
            {
                // File.Delete does not throw when the file is missing.
                File.Delete(file);
            }
            if (Directory.Exists(ConstString.UpdatePath))
            {
                Directory.Delete(ConstString.UpdatePath, true);
            }
            // Passing false means a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Wow6432Node", false);
            // Clears the singleton's private requestContent by reflection so that state from an
            // earlier test does not carry over.
            typeof(HttpBLL).GetField("requestContent", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(HttpBLL.Instance, null);
        }

        public static void WriteReleases(object releases)
        {
            File.WriteAllText(Path.Combine(ServerDir, "releases.json"), new JavaScriptSerializer().Serialize(releases), Encoding.UTF8);
        }

        public static string[] Reports()
        {
            // A missing log means nothing was reported yet, so an empty array is returned.
            return File.Exists(InstallsLog) ? File.ReadAllLines(InstallsLog) : new string[0];
        }

        /// <summary>A companion client's installer: a managed exe that appends "name args" to installer.log.</summary>
        public static void WriteInstaller(string package, string name)
        {
            var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(ServerDir, package) };
            // The generated program appends a line such as "Foo /S" when built with name "Foo" and
            // run with argument "/S".
            string source = "class Installer { static void Main(string[] a) { System.IO.File.AppendAllText(@\"" + InstallerLog +
                "\", \"" + name + " \" + string.Join(\" \", a) + \"\\n\"); } }";
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // Compile errors fail the calling test at once.
            Assert.Empty(result.Errors);
        }
    }
}
