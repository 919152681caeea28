/*
 * Starts the compiled program as a child process through mono with quoted arguments and optional
 * environment overrides, waits for it to end and returns its exit code and both output streams;
 * NewFolder gives each test its own empty directory.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace FreeHelper.Tests
{
    /// <summary>
    /// Runs the built FreeHelper.exe under mono as users do, and makes temporary folders.
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// environment lists names and values alternately, so it needs an even count; null keeps
        /// the inherited environment.
        /// </summary>
        public static Result Run(string[] environment, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FreeHelper.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            for (int i = 0; environment != null && i < environment.Length; i += 2)
            {
                start.EnvironmentVariables[environment[i]] = environment[i + 1];
            }
            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end, so neither pipe can fill and stall the child while the other is awaited.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Result { Code = process.ExitCode, Output = output, Error = error.Result };
            }
        }

        public static Result Run(params string[] args) => Run(null, args);

        public static string NewFolder()
        {
            // Format N gives 32 hex digits without hyphens, so each call gets a distinct folder
            // name under the temp path.
            string folder = Path.Combine(Path.GetTempPath(), "freehelper-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal sealed class Result
        {
            public int Code;
            public string Output;
            public string Error;
        }
    }
}
