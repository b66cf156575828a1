/*
 * Starts RolePrivilegeUtility.exe under mono with its shipped App.config and checks how it reports
 * a connection that can't be made.
 */
namespace Xrm.Logging.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Xunit;

    /// <summary>
    /// RolePrivilegeUtility, started as its users start it, with the App.config it ships with.
    /// </summary>
    public class RolePrivilegeUtilityTests
    {
        [Fact]
        public void FailedConnectionIsReportedWithExitCode()
        {
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RolePrivilegeUtility.exe"))
            {
                RedirectStandardError = true,
                UseShellExecute = false,
            };

            using (var process = Process.Start(start))
            {
                // Standard error is read to the end before WaitForExit, so a full pipe buffer
                // can't block the child process.
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(1, process.ExitCode);
                Assert.StartsWith("Privileges were not assigned: ", error);
            }
        }
    }
}
