using System;
using System.Diagnostics;
using System.IO;

namespace SendSMTPmail.Tests
{
    /// <summary>
    /// Runs the built program as a user does, `dotnet SendSMTPmail.dll ARGS`, with the project's
    /// stubs/ first on PATH, and gives its exit code and everything it printed.
    /// </summary>
    public static class SendSMTPmailRunner
    {
        static readonly string Root = FindRoot();

        public static (int Exit, string Output) Run(params string[] args)
        {
            return RunWithRecords(null, args);
        }

        /// <summary>As Run, with MX_RECORDS naming the records file that stubs/nslookup reads.</summary>
        public static (int Exit, string Output) RunWithRecords(string mxRecords, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SendSMTPmail.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            if (mxRecords != null)
                start.Environment["MX_RECORDS"] = mxRecords;
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
