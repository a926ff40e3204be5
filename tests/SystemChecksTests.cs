/*
 * Tests the service and queue checks of SystemDiagnostics against files in a fresh temporary
 * folder for each test. SetUp points DIAGNOSTICS_SERVICES and DIAGNOSTICS_QUEUES at subfolders of
 * that folder, so the checks see only the services and queues the test writes there. A service is
 * a file holding a command line, and it counts as running while a process started from that
 * executable exists. TearDown removes the folder and the registry key that
 * ServiceConfig_MatchesSettings creates. The registry and environment variables are shared by the
 * whole process, so every test depends on SetUp and TearDown running around it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Alnenex.Diagnostics.Diagnostics;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.Win32;

namespace Alnenex.Diagnostics.Tests
{
    /// <summary>
    /// The service and queue checks, on services, processes, registry keys, config files and queues
    /// that each test sets up in a folder of its own and removes.
    /// </summary>
    [TestClass]
    public class SystemChecksTests
    {
        private const string Attendance = "Jalrivel_Lighthouse_AttendanceService_0";
        /// <summary>
        /// The key is named after the service, under the services branch of HKLM.
        /// </summary>
        private const string AttendanceKey = @"System\CurrentControlSet\Services\" + Attendance;

        private readonly SystemDiagnostics m_System = new SystemDiagnostics();
        private string m_Folder;

        [TestInitialize]
        public void SetUp()
        {
            // A random folder name keeps the files of each test apart from any left by another
            // run.
            m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(m_Folder, "services"));
            Directory.CreateDirectory(Path.Combine(m_Folder, "queues"));
            Environment.SetEnvironmentVariable("DIAGNOSTICS_SERVICES", Path.Combine(m_Folder, "services"));
            Environment.SetEnvironmentVariable("DIAGNOSTICS_QUEUES", Path.Combine(m_Folder, "queues"));
        }

        [TestCleanup]
        public void TearDown()
        {
            // The false argument stops the call from throwing when the key is missing, which is
            // the case for every test except ServiceConfig_MatchesSettings.
            Registry.LocalMachine.DeleteSubKeyTree(AttendanceKey, false);
            Directory.Delete(m_Folder, true);
        }

        [TestMethod]
        public void Service_InstalledThenRunning()
        {
            // The services folder is still empty here, so the service is not installed.
            SqlChecksTests.AssertFails(m_System.AttendanceService_Installed, "Service is not installed");
            var executable = Path.Combine(m_Folder, "attendance");
            // A copy at a path unique to this test makes only the process started below match the
            // service's executable, not any other sleep process on the machine.
            File.Copy("/bin/sleep", executable);
            // The path is quoted, so the part between the quotes is taken as the executable and 60
            // as its argument.
            File.WriteAllText(Path.Combine(m_Folder, "services", Attendance), "\"" + executable + "\" 60");
            m_System.AttendanceService_Installed();
            // The service is installed, but no process of its executable has been started yet.
            SqlChecksTests.AssertFails(m_System.AttendanceService_Running, "Service is not running");
            using (var process = Process.Start(new ProcessStartInfo(executable, "60") { UseShellExecute = false }))
            {
                try
                {
                    // Process.Start returns before the new process has run its executable.
                    SpinWait.SpinUntil(() => File.ReadAllText("/proc/" + process.Id + "/cmdline").StartsWith(executable), 5000);
                    // SpinUntil gives up after five seconds without failing the test; if the
                    // process has not shown up by then, this check fails instead.
                    m_System.AttendanceService_Running();
                }
                finally
                {
                    // The process is killed even when the check fails, so no copy of sleep
                    // outlives the test.
                    process.Kill();
                }
            }
        }

        [TestMethod]
        public void ServiceConfig_MatchesSettings()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(AttendanceKey))
            {
                // The config files below are written into the same folder as this ImagePath
                // executable, where the test expects the checks to find them.
                key.SetValue("ImagePath", "\"" + Path.Combine(m_Folder, "attendance") + "\" -run");
            }
            WriteConfig("hibernate.cfg.xml", "Data Source=localhost,14330;Initial Catalog=Scheduling;Integrated Security=SSPI");
            // This file names the same catalog as hibernate.cfg.xml, yet the test expects its
            // check to reject 'Scheduling'.
            WriteConfig("notifications.hibernate.cfg.xml", "Data Source=localhost,14330;Initial Catalog=Scheduling");
            // This string has no Initial Catalog, which the NSB check must report.
            WriteConfig("nsb.cfg.xml", "Data Source=localhost,14330");
            m_System.AttendanceService_NhibernateProperlyConfigured();
            SqlChecksTests.AssertFails(m_System.AttendanceService_NotificationProperlyConfigured, "Database name configuration is wrong - 'Scheduling'");
            SqlChecksTests.AssertFails(m_System.AttendanceService_NsbProperlyConfigured, "Param Initial Catalog is not found in connection string definition");
        }

        [TestMethod]
        public void Queues_NameTheFirstMissingOrNotTransactional()
        {
            // The queue names are read from the private field m_QueueNames, so the test follows
            // that list. It breaks if the field is renamed or holds fewer than 22 names.
            var names = (string[])typeof(SystemDiagnostics).GetField("m_QueueNames", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_System);
            foreach (var name in names)
            {
                File.WriteAllText(Path.Combine(m_Folder, "queues", name), "transactional");
            }
            m_System.RequiredQueues_Installed();
            m_System.RequiredQueues_Transactional();
            // An empty file declares a queue that exists but is not transactional.
            File.WriteAllText(Path.Combine(m_Folder, "queues", names[21]), "");
            SqlChecksTests.AssertFails(m_System.RequiredQueues_Transactional, "Required queue is not transactional - " + names[21]);
            // Deleting a file removes that queue. The transactional check was already asserted
            // above, so only the installed check is tested against this state.
            File.Delete(Path.Combine(m_Folder, "queues", names[0]));
            SqlChecksTests.AssertFails(m_System.RequiredQueues_Installed, "Required queue is not installed - " + names[0]);
        }

        private void WriteConfig(string fileName, string connectionString)
        {
            // The files hold only the one connection-string property inside an NHibernate
            // configuration element.
            File.WriteAllText(Path.Combine(m_Folder, fileName),
                              "<hibernate-configuration xmlns='urn:nhibernate-configuration-2.2'><session-factory>" +
                              "<property name='connection.connection_string'>" + connectionString + "</property></session-factory></hibernate-configuration>");
        }
    }
}
