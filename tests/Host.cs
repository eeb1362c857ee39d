/*
 * Gives each test its own throwaway copy of the sample host data. The constructor copies the
 * registry, inetsrv and dvweb folders of stubs into Root/stubs. Edit rewrites a copied file by
 * regex, and Run starts a program under mono with Root as its working directory. Because Run's
 * environment paths are relative, they resolve against Root, so the programs see the copies and
 * never the originals. Dispose deletes Root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A temporary copy of the sample host data in stubs/, on which the programs run under mono as
    /// users run them.
    /// </summary>
    class Host : IDisposable
    {
        /// <summary>
        /// A random folder name per instance, so that tests editing their copies never see one
        /// another's changes.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public Host()
        {
            string stubs = Stubs();
            foreach (string folder in new[] { "registry", "inetsrv", "dvweb" })
            {
                foreach (string file in Directory.GetFiles(Path.Combine(stubs, folder), "*", SearchOption.AllDirectories))
                {
                    // The path is kept relative to stubs, so
                    // stubs/inetsrv/config/applicationHost.config is copied to
                    // Root/stubs/inetsrv/config/applicationHost.config.
                    string copy = Path.Combine(Root, "stubs", file.Substring(stubs.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
            }
        }

        /// <summary>
        /// CallerFilePath fills source with this source file's path at compile time, so stubs is
        /// found beside the tests folder whatever the current directory is.
        /// </summary>
        public static string Stubs([CallerFilePath] string source = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "stubs"));
        }

        public string PathOf(string file)
        {
            return Path.Combine(Root, "stubs", file);
        }

        public void Edit(string file, string pattern, string replacement)
        {
            string text = File.ReadAllText(PathOf(file));
            // The pattern must match first, so an edit that no longer applies fails the test
            // instead of leaving the file silently unchanged.
            Assert.Matches(pattern, text);
            File.WriteAllText(PathOf(file), Regex.Replace(text, pattern, replacement));
        }

        /// <summary>
        /// Runs a program with a key ready on its input and returns its exit code.
        /// </summary>
        public int Run(string program, string arguments, out string output)
        {
            // The program is looked for next to the test assembly, and arguments are appended as
            // given, unquoted.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + arguments);
            start.WorkingDirectory = Root;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = "stubs/registry";
            start.EnvironmentVariables["INETSRV"] = "stubs/inetsrv";
            using (Process process = Process.Start(start))
            {
                // A newline followed by closing input lets a program that waits for a key go on
                // and finish.
                process.StandardInput.WriteLine();
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe cannot leave both
                // processes waiting on each other.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Exit codes arrive as one byte on Unix, so -1 comes back as 255, and the sbyte
                // cast turns 255 back into -1.
                return (sbyte)process.ExitCode;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
