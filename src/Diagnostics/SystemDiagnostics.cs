/*
 * Checks that a machine hosting the services is set up correctly, as MSTest methods on a class
 * tagged DiagnosticsTestClass. It checks that named Windows services are installed and running,
 * and that their XML config files point at the expected SQL server and databases. It also checks
 * that the system drive has over 1 GB free and that a fixed list of private message queues exists
 * and is transactional. Every test delegates to the private helpers at the bottom. Config tests
 * first find the service's folder from its registry ImagePath through GetServiceLocation, then
 * read one connection-string key from a file there through GetNhibernateConnectionParam. Failures
 * surface only as assertion exceptions, so a test stops at its first failed Assert.
 */
using System;
using System.IO;
using System.Linq;
using System.Messaging;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml;
using Alnenex.Diagnostics.Core;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.Win32;

namespace Alnenex.Diagnostics.Diagnostics
{
    /// <summary>
    /// The config tests compare file values with SqlServer, Database and NotificationDatabase,
    /// which this class does not declare itself. Each comparison uses InvariantCultureIgnoreCase,
    /// so 'DB01' and 'db01' count as equal.
    /// </summary>
    [DiagnosticsTestClass]
    public class SystemDiagnostics : SqlTestBase
    {
        /// <summary>
        /// Queue names read by both queue tests. Each entry is matched as a suffix of a private
        /// queue's QueueName, so it needs no machine or private$ prefix. Every entry is checked on
        /// its own, so adding one adds one more required queue.
        /// </summary>
        readonly string[] m_QueueNames = new[]
                                             {
                                                 "jalrivel_lighthouse_attendanceservice_0",
                                                 "jalrivel_lighthouse_attendanceservice_0.errors",
                                                 "jalrivel_lighthouse_attendanceservice_0.retries",
                                                 "jalrivel_lighthouse_attendanceservice_0.timeouts",
                                                 "jalrivel_lighthouse_attendanceservice_0.timeoutsdispatcher",
                                                 "jalrivel_lighthouse_events",
                                                 "jalrivel_lighthouse_events.errors",
                                                 "jalrivel_lighthouse_events.retries",
                                                 "jalrivel_lighthouse_middleware_events",
                                                 "jalrivel_lighthouse_middleware_events.retries",
                                                 "jalrivel_lighthouse_middleware_events.timeouts",
                                                 "jalrivel_lighthouse_schedulingservice_0",
                                                 "jalrivel_lighthouse_schedulingservice_0.errors",
                                                 "jalrivel_lighthouse_schedulingservice_0.retries",
                                                 "jalrivel_lighthouse_schedulingservice_0.timeouts",
                                                 "jalrivel_lighthouse_schedulingservice_0.timeoutsdispatcher",
                                                 "jalrivel_lighthouse_notificationsservice_0",
                                                 "jalrivel_lighthouse_notificationsservice_0.errors",
                                                 "jalrivel_lighthouse_notificationsservice_0.retries",
                                                 "jalrivel_lighthouse_notificationsservice_0.timeouts",
                                                 "jalrivel_lighthouse_notificationsservice_0.timeoutsdispatcher",
                                                 "jalrivel_scheduler"
                                             };

        #region ServiceInstalled

        /// <summary>
        /// Each Installed test only proves that a service with exactly this ServiceName exists. The
        /// comparison is ordinal and case-sensitive, and display names are never consulted.
        /// </summary>
        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Attendance service is installed")]
        public void AttendanceService_Installed()
        {
            CheckServiceInstalled("Jalrivel_Lighthouse_AttendanceService_0");
        }

        #endregion

        #region ServiceRunning

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Attendance service is running")]
        public void AttendanceService_Running()
        {
            CheckServiceRunning("Jalrivel_Lighthouse_AttendanceService_0");
        }

        #endregion

        #region ServiceNhibernateProperlyConfigured

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Attendance service is properly NHibernate configured.")]
        public void AttendanceService_NhibernateProperlyConfigured()
        {
            // Every config test follows this pattern: locate the folder of the service's
            // executable, then read Data Source and Initial Catalog from a file in it. The file is
            // opened and parsed twice, once per key.
            var serviceLocation = GetServiceLocation("Jalrivel_Lighthouse_AttendanceService_0");
            var sqlServer = GetNhibernateSqlServer(Path.Combine(serviceLocation, "hibernate.cfg.xml"));
            var databaseName = GetNhibernateDatabaseName(Path.Combine(serviceLocation, "hibernate.cfg.xml"));
            // A failed Assert throws, so the database-name check below runs only when the server
            // name already matches.
            Assert.IsTrue(sqlServer.Equals(SqlServer, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("SQL Server configuration is wrong - '{0}'", sqlServer));
            Assert.IsTrue(databaseName.Equals(Database, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("Database name configuration is wrong - '{0}'", databaseName));
        }

        #endregion

        #region ServiceNotificationProperlyConfigured

        /// <summary>
        /// Same pattern as the NHibernate check, but notifications.hibernate.cfg.xml must name
        /// NotificationDatabase instead of Database, while still pointing at the same SqlServer.
        /// </summary>
        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Attendance service is properly Notification configured.")]
        public void AttendanceService_NotificationProperlyConfigured()
        {
            var serviceLocation = GetServiceLocation("Jalrivel_Lighthouse_AttendanceService_0");
            var sqlServer = GetNhibernateSqlServer(Path.Combine(serviceLocation, "notifications.hibernate.cfg.xml"));
            var databaseName = GetNhibernateDatabaseName(Path.Combine(serviceLocation, "notifications.hibernate.cfg.xml"));
            Assert.IsTrue(sqlServer.Equals(SqlServer, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("SQL Server configuration is wrong - '{0}'", sqlServer));
            Assert.IsTrue(databaseName.Equals(NotificationDatabase, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("Database name configuration is wrong - '{0}'", databaseName));
        }

        #endregion

        #region ServiceNsbProperlyConfigured

        /// <summary>
        /// nsb.cfg.xml is read with the same parser, so it must carry the same namespaced
        /// connection.connection_string property. Its database is expected to be Database, as in
        /// hibernate.cfg.xml.
        /// </summary>
        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Attendance service is properly NServiceBus configured.")]
        public void AttendanceService_NsbProperlyConfigured()
        {
            var serviceLocation = GetServiceLocation("Jalrivel_Lighthouse_AttendanceService_0");
            var sqlServer = GetNhibernateSqlServer(Path.Combine(serviceLocation, "nsb.cfg.xml"));
            var databaseName = GetNhibernateDatabaseName(Path.Combine(serviceLocation, "nsb.cfg.xml"));
            Assert.IsTrue(sqlServer.Equals(SqlServer, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("SQL Server configuration is wrong - '{0}'", sqlServer));
            Assert.IsTrue(databaseName.Equals(Database, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("Database name configuration is wrong - '{0}'", databaseName));
        }

        #endregion

        #region MiddlewareServiceInstalled

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Middleware service is installed")]
        public void MiddlewareService_Installed()
        {
            CheckServiceInstalled("JalrivelMiddlewareService");
        }

        #endregion

        #region MiddlewareServiceRunning

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Middleware service is running")]
        public void MiddlewareService_Running()
        {
            CheckServiceRunning("JalrivelMiddlewareService");
        }

        #endregion

        #region MiddlewareServiceNhibernateProperlyConfigured

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Middleware service is properly NHibernate configured.")]
        public void MiddlewareService_NhibernateProperlyConfigured()
        {
            var serviceLocation = GetServiceLocation("JalrivelMiddlewareService");
            var sqlServer = GetNhibernateSqlServer(Path.Combine(serviceLocation, "hibernate.cfg.xml"));
            var databaseName = GetNhibernateDatabaseName(Path.Combine(serviceLocation, "hibernate.cfg.xml"));
            Assert.IsTrue(sqlServer.Equals(SqlServer, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("SQL Server configuration is wrong - '{0}'", sqlServer));
            Assert.IsTrue(databaseName.Equals(Database, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("Database name configuration is wrong - '{0}'", databaseName));
        }

        #endregion

        #region MiddlewareServiceNotificationProperlyConfigured

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Middleware service is properly Notification configured.")]
        public void MiddlewareService_NotificationProperlyConfigured()
        {
            var serviceLocation = GetServiceLocation("JalrivelMiddlewareService");
            var sqlServer = GetNhibernateSqlServer(Path.Combine(serviceLocation, "notifications.hibernate.cfg.xml"));
            var databaseName = GetNhibernateDatabaseName(Path.Combine(serviceLocation, "notifications.hibernate.cfg.xml"));
            Assert.IsTrue(sqlServer.Equals(SqlServer, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("SQL Server configuration is wrong - '{0}'", sqlServer));
            Assert.IsTrue(databaseName.Equals(NotificationDatabase, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("Database name configuration is wrong - '{0}'", databaseName));
        }

        #endregion

        #region SchedulingServiceInstalled

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Scheduling service is installed")]
        public void SchedulingService_Installed()
        {
            CheckServiceInstalled("Jalrivel_Lighthouse_SchedulingService_0");
        }

        #endregion

        #region SchedulingServiceRunning

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Scheduling service is running")]
        public void SchedulingService_Running()
        {
            CheckServiceRunning("Jalrivel_Lighthouse_SchedulingService_0");
        }

        #endregion

        #region SchedulingServiceNhibernateProperlyConfigured

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Scheduling service is properly NHibernate configured.")]
        public void SchedulingService_NhibernateProperlyConfigured()
        {
            var serviceLocation = GetServiceLocation("Jalrivel_Lighthouse_SchedulingService_0");
            var sqlServer = GetNhibernateSqlServer(Path.Combine(serviceLocation, "hibernate.cfg.xml"));
            var databaseName = GetNhibernateDatabaseName(Path.Combine(serviceLocation, "hibernate.cfg.xml"));
            Assert.IsTrue(sqlServer.Equals(SqlServer, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("SQL Server configuration is wrong - '{0}'", sqlServer));
            Assert.IsTrue(databaseName.Equals(Database, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("Database name configuration is wrong - '{0}'", databaseName));
        }

        #endregion

        #region SchedulingServiceNotificationProperlyConfigured

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Scheduling service is properly Notification configured.")]
        public void SchedulingService_NotificationProperlyConfigured()
        {
            var serviceLocation = GetServiceLocation("Jalrivel_Lighthouse_SchedulingService_0");
            var sqlServer = GetNhibernateSqlServer(Path.Combine(serviceLocation, "notifications.hibernate.cfg.xml"));
            var databaseName = GetNhibernateDatabaseName(Path.Combine(serviceLocation, "notifications.hibernate.cfg.xml"));
            Assert.IsTrue(sqlServer.Equals(SqlServer, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("SQL Server configuration is wrong - '{0}'", sqlServer));
            Assert.IsTrue(databaseName.Equals(NotificationDatabase, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("Database name configuration is wrong - '{0}'", databaseName));
        }

        #endregion

        #region SchedulingServiceNsbProperlyConfigured

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Scheduling service is properly NServiceBus configured.")]
        public void SchedulingService_NsbProperlyConfigured()
        {
            var serviceLocation = GetServiceLocation("Jalrivel_Lighthouse_SchedulingService_0");
            var sqlServer = GetNhibernateSqlServer(Path.Combine(serviceLocation, "nsb.cfg.xml"));
            var databaseName = GetNhibernateDatabaseName(Path.Combine(serviceLocation, "nsb.cfg.xml"));
            Assert.IsTrue(sqlServer.Equals(SqlServer, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("SQL Server configuration is wrong - '{0}'", sqlServer));
            Assert.IsTrue(databaseName.Equals(Database, StringComparison.InvariantCultureIgnoreCase),
                          string.Format("Database name configuration is wrong - '{0}'", databaseName));
        }

        #endregion

        #region SchedulerServiceInstalled

        /// <summary>
        /// Only installation and running state are checked for this service; no config file of it
        /// is read.
        /// </summary>
        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Scheduler service is installed")]
        public void SchedulerService_Installed()
        {
            CheckServiceInstalled("Jalrivel.Scheduler");
        }

        #endregion

        #region SchedulerServiceRunning

        [TestMethod]
        [TestCategory("System - Services")]
        [TestDescription("Scheduler service is running")]
        public void SchedulerService_Running()
        {
            CheckServiceRunning("Jalrivel.Scheduler");
        }

        #endregion

        #region SystemDiskFreeSpace

        /// <summary>
        /// Finds the drive holding the Windows system directory and requires more than 1073741824
        /// bytes (1024 × 1048576, one GiB) free. Exactly one GiB fails because the comparison is
        /// strict.
        /// </summary>
        [TestMethod]
        [TestCategory("System - General")]
        [TestDescription("Free system disk space is more than 1 GB")]
        public void SystemDiskFreeSpace_MoreThan1Gb()
        {
            var driveInfos = DriveInfo.GetDrives();
            // For a system directory of C:\Windows\system32 the root is C:\, which is compared
            // case-insensitively with each drive's RootDirectory.Name.
            var path = Path.GetPathRoot(Environment.SystemDirectory);
            // If no drive root matches, the loop body never runs and the test ends without
            // asserting anything.
            foreach (var driveInfo in driveInfos.Where(driveInfo => driveInfo.RootDirectory.Name.Equals(path, StringComparison.InvariantCultureIgnoreCase)))
            {
                // AvailableFreeSpace takes per-user quotas into account, so it can be lower than
                // the drive's total free space. The message shows megabytes by integer division:
                // 524288000 bytes gives 500, printed as 500.00.
                Assert.IsTrue(driveInfo.AvailableFreeSpace > 1048576 * 1024L, "Free space on the system system drive is less than 1 Gb - {0:0.00} MB", driveInfo.AvailableFreeSpace/1024L/1024L);
                // Only the first matching drive is checked.
                break;
            }
        }

        #endregion

        #region Queues

        /// <summary>
        /// Passes only if every listed name is the suffix of some private queue on this machine.
        /// The first missing name stops the test and is named in the message.
        /// </summary>
        [TestMethod]
        [TestCategory("System - Queues")]
        [TestDescription("All required queues are installed")]
        public void RequiredQueues_Installed()
        {
            // Lists private queues of the local machine only; public queues are not considered.
            var queues = MessageQueue.GetPrivateQueuesByMachine(Environment.MachineName);
            foreach (var queueName in m_QueueNames)
            {
                // EndsWith here is case-sensitive, so a queue differing only in case counts as
                // missing. A longer queue name ending in an entry also satisfies it.
                var queue = queues.FirstOrDefault(x => x.QueueName.EndsWith(queueName));
                Assert.IsNotNull(queue, "Required queue is not installed - " + queueName);
            }
        }

        [TestMethod]
        [TestCategory("System - Queues")]
        [TestDescription("All required queues are transactional")]
        public void RequiredQueues_Transactional()
        {
            var queues = MessageQueue.GetPrivateQueuesByMachine(Environment.MachineName);
            foreach (var queueName in m_QueueNames)
            {
                var queue = queues.FirstOrDefault(x => x.QueueName.EndsWith(queueName));
                // A missing queue yields false here and is reported as not transactional.
                // RequiredQueues_Installed is the test that tells the two cases apart.
                var isTransactional = queue != null && queue.Transactional;
                Assert.IsTrue(isTransactional, "Required queue is not transactional - " + queueName);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Enumerates the machine's services through ServiceController.GetServices and fails the
        /// calling test if none has this exact ServiceName.
        /// </summary>
        private static void CheckServiceInstalled(string serviceName)
        {
            var serviceControllers = ServiceController.GetServices();
            var controller = serviceControllers.FirstOrDefault(s => s.ServiceName == serviceName);
            Assert.IsNotNull(controller, "Service is not installed");
        }

        /// <summary>
        /// Uses the same lookup as CheckServiceInstalled. A missing service and one in any state
        /// other than Running, such as Stopped or StartPending, give the same failure message.
        /// </summary>
        private static void CheckServiceRunning(string serviceName)
        {
            var serviceControllers = ServiceController.GetServices();
            var controller = serviceControllers.FirstOrDefault(s => s.ServiceName == serviceName);
            var isRunning = controller != null && controller.Status == ServiceControllerStatus.Running;
            Assert.IsTrue(isRunning, "Service is not running");
        }

        /// <summary>
        /// Finds the folder of a service's executable from its registry entry under
        /// HKLM\System\CurrentControlSet\Services, so the config files can be read from beside it.
        /// </summary>
        private static string GetServiceLocation(string serviceName)
        {
            // OpenSubKey returns null for an unknown service, which the assert turns into a test
            // failure before GetValue is reached. The using block disposes the key on every path,
            // including a failed assert.
            using (var serviceKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + serviceName))
            {
                Assert.IsNotNull(serviceKey, "Service is not found in registry");
                // ImagePath may hold a quoted executable followed by arguments. The regex keeps
                // only the text inside the leading quotes, so "C:\Svc\host.exe" -run becomes
                // C:\Svc\host.exe and the directory is C:\Svc. An unquoted value does not match
                // and is used unchanged.
                var path = Path.GetDirectoryName(Regex.Replace(serviceKey.GetValue("ImagePath").ToString(), @"^""([^""]*)"".*$", "$1"));
                // GetDirectoryName returns null for a bare root such as C:\, which this assert
                // reports as a missing location.
                Assert.IsNotNull(path, "Service location is not found in registry");
                return path;
            }
        }

        /// <summary>
        /// Loads an XML config file, finds its connection.connection_string property and returns
        /// the value of one key. The key match ignores case, but the value is returned exactly as
        /// written, so callers compare it case-insensitively.
        /// </summary>
        private string GetNhibernateConnectionParam(string fileName, string paramName)
        {
            var reader = new XmlTextReader(fileName);
            // With XmlResolver set to null, the reader resolves no external DTDs or entities while
            // loading the file.
            reader.XmlResolver = null;
            var doc = new XmlDocument();
            try
            {
                doc.Load(reader);
            }
            finally
            {
                // Closes the reader straight away, also when the file fails to load, so the
                // service's config file is not left locked.
                reader.Close();
            }
            var root = doc.DocumentElement;
            // The failure messages here name hibernate.cfg.xml whichever of the config files was
            // passed in.
            Assert.IsNotNull(root, "hibernate.cfg.xml is not valid xml");
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            // The property is searched in the NHibernate configuration namespace. A file declaring
            // a different namespace, or none, yields no match and fails the next assert.
            nsmgr.AddNamespace("nhibernate", "urn:nhibernate-configuration-2.2");
            // The // axis returns the first matching property anywhere in the document, not only
            // under a particular parent element.
            var property = root.SelectSingleNode("//nhibernate:property[@name='connection.connection_string']", nsmgr);
            Assert.IsNotNull(property, "Property 'connection.connection_string' is not found in hibernate.cfg.xml");
            var allParams = property.InnerText;
            // Only the whole string is trimmed, so each key must match exactly apart from case.
            // Example: 'Data Source=db1;Initial Catalog=Main' splits into two pairs, and asking
            // for Initial Catalog returns Main. A trailing ';' only adds an empty entry, which
            // never matches.
            foreach (var conParam in allParams.Trim().Split(';'))
            {
                var splittedParams = conParam.Split('=');
                if (splittedParams[0].Equals(paramName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return splittedParams[1];
                }
            }
            // Assert.Fail throws, so the return below is never reached; it exists to satisfy the
            // compiler's need for a return value.
            Assert.Fail("Param {0} is not found in connection string definition", paramName);
            return "UNKNOWN";
        }

        private string GetNhibernateDatabaseName(string fileName)
        {
            // Initial Catalog is the connection-string key that holds the database name.
            return GetNhibernateConnectionParam(fileName, "Initial Catalog");
        }

        private string GetNhibernateSqlServer(string fileName)
        {
            // Data Source is the key that holds the server name. Like its sibling, this wrapper
            // rereads the file on every call.
            return GetNhibernateConnectionParam(fileName, "Data Source");
        }

        #endregion
    }
}
