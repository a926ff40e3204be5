/*
 * Tests the SQL checks of LtcDiagnostics and TkDiagnostics against the database named in the app
 * settings. Each test first sets up its tables and rows with Execute, dropping and recreating
 * every table it uses, so the tests do not depend on one another's data or order. Most tests then
 * run a check once where it should pass and again after changing the data, when it must throw
 * AssertFailedException with the expected message. Execute and AssertFails are internal so that
 * the other test classes can reuse them.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using Alnenex.Diagnostics.Diagnostics;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Alnenex.Diagnostics.Tests
{
    /// <summary>
    /// The SQL checks against the SQL Server stand-in, on tables and rows that each test sets up.
    /// </summary>
    [TestClass]
    public class SqlChecksTests
    {
        private readonly LtcDiagnostics m_Ltc = new LtcDiagnostics();

        [TestMethod]
        public void ReadModel_PassesWithRows_FailsWhenEmpty()
        {
            // With one row the check passes; after the DELETE the table is empty and the check
            // must fail.
            Execute("DROP TABLE IF EXISTS SC_AVAILABLE_EMPLOYEES_RM; CREATE TABLE SC_AVAILABLE_EMPLOYEES_RM (EmpCod INT); INSERT INTO SC_AVAILABLE_EMPLOYEES_RM VALUES (1)");
            m_Ltc.AvailableEmployeesRm_HasRecords();
            Execute("DELETE FROM SC_AVAILABLE_EMPLOYEES_RM");
            AssertFails(m_Ltc.AvailableEmployeesRm_HasRecords, "Table SC_AVAILABLE_EMPLOYEES_RM is empty");
        }

        [TestMethod]
        public void TrackReference_FailsOnUnknownDepartment()
        {
            // Track 1 points at department 5, which exists, so the check passes. Track 2, added
            // below, points at department 7, which is not in DEPT.
            Execute("DROP TABLE IF EXISTS SC_TRACK; DROP TABLE IF EXISTS DEPT; CREATE TABLE SC_TRACK (SCTRID INT, DEPNUM INT); CREATE TABLE DEPT (DEPNUM INT, [LEVEL] INT);" +
                    "INSERT INTO DEPT VALUES (5, 1); INSERT INTO SC_TRACK VALUES (1, 5)");
            m_Ltc.Track_WithUnknownDepartment();
            Execute("INSERT INTO SC_TRACK VALUES (2, 7)");
            AssertFails(m_Ltc.Track_WithUnknownDepartment, "SC_TRACK is referenced to nonexistent Department");
        }

        [TestMethod]
        public void SystemSetting_JobSchedulingFollowsActive()
        {
            // A single SYSTEM row for SC_PA1 with ACTIVE 1 passes; setting ACTIVE to 0 makes the
            // check fail.
            Execute("DROP TABLE IF EXISTS SYSTEM; CREATE TABLE SYSTEM ([TYPE] INT, ABBR TEXT, ACTIVE INT, SYS INT); INSERT INTO SYSTEM VALUES (1, 'SC_PA1', 1, 0)");
            m_Ltc.JobScheduling_Active();
            Execute("UPDATE SYSTEM SET ACTIVE = 0");
            AssertFails(m_Ltc.JobScheduling_Active, "Job Scheduling is not Active");
        }

        [TestMethod]
        public void LtcModule_PassesUnlessInstalledWithoutFivePositions()
        {
            // Worked case: with State 3 the check passes with no positions at all. With State 4
            // and four positions it fails. A fifth position makes it pass again, so five is the
            // count this test holds the check to.
            Execute("DROP TABLE IF EXISTS INSTALLED_MODULE_RM; DROP TABLE IF EXISTS SC_UTC_EMPLOYEE_POSITION; CREATE TABLE INSTALLED_MODULE_RM (Name TEXT, State INT);" +
                    "CREATE TABLE SC_UTC_EMPLOYEE_POSITION (Id INT); INSERT INTO INSTALLED_MODULE_RM VALUES ('LTC', 3)");
            m_Ltc.LtcModule_Installed();
            Execute("UPDATE INSTALLED_MODULE_RM SET State = 4; INSERT INTO SC_UTC_EMPLOYEE_POSITION VALUES (1), (2), (3), (4)");
            AssertFails(m_Ltc.LtcModule_Installed, "LTC module is not installed");
            Execute("INSERT INTO SC_UTC_EMPLOYEE_POSITION VALUES (5)");
            m_Ltc.LtcModule_Installed();
        }

        [TestMethod]
        public void ShiftDuration_FailsOnZeroLengthShift()
        {
            // The time columns have no type, so the text values are stored as they are. Row 1 has
            // four hours in its first pair and zero-length pairs after it, yet passes, so the test
            // holds the check to a shift's total. Every pair of row 2 is zero.
            Execute("DROP TABLE IF EXISTS SC_SHIFT; CREATE TABLE SC_SHIFT (SCSFID INT, SCTRID INT, StartTime1, EndTime1, StartTime2, EndTime2, StartTime3, EndTime3, StartTime4, EndTime4, StartTime5, EndTime5);" +
                    "INSERT INTO SC_SHIFT VALUES (1, 1, '08:00', '12:00', '12:00', '12:00', '12:00', '12:00', '12:00', '12:00', '12:00', '12:00')");
            m_Ltc.ShiftDuration_GreaterThanZero();
            Execute("INSERT INTO SC_SHIFT VALUES (2, 1, '08:00', '08:00', '09:00', '09:00', '10:00', '10:00', '11:00', '11:00', '12:00', '12:00')");
            AssertFails(m_Ltc.ShiftDuration_GreaterThanZero, "Shift duration is <= 0");
        }

        [TestMethod]
        public void TkEmployees_FailWhenNotInScEmployee()
        {
            Execute("DROP TABLE IF EXISTS EMPLOYEE; DROP TABLE IF EXISTS SC_EMPLOYEE; CREATE TABLE EMPLOYEE (EmpCod INT); CREATE TABLE SC_EMPLOYEE (EmpCod INT);" +
                    "INSERT INTO EMPLOYEE VALUES (1); INSERT INTO SC_EMPLOYEE VALUES (1)");
            var tk = new TkDiagnostics();
            tk.EmpcodEmployee_Synchronized();
            // Employee 2 is added to EMPLOYEE but not to SC_EMPLOYEE, so the two tables no longer
            // match.
            Execute("INSERT INTO EMPLOYEE VALUES (2)");
            AssertFails(tk.EmpcodEmployee_Synchronized, "Tables EMPCOD and EMPLOYEE are not synchronized");
        }

        [TestMethod]
        public void CustomSql_OnlyZeroPasses()
        {
            // JOBDEF - SC_SHIFTDEF + TRACKDEF gives -1 here.
            Execute("DROP TABLE IF EXISTS JOBDEF; DROP TABLE IF EXISTS SC_SHIFTDEF; DROP TABLE IF EXISTS TRACKDEF; CREATE TABLE JOBDEF (JOBNUM INT);" +
                    "CREATE TABLE SC_SHIFTDEF (SCTRID INT); CREATE TABLE TRACKDEF (SCTRID INT); INSERT INTO SC_SHIFTDEF VALUES (1)");
            // The result of -1 is not zero, so the check fails; this test shows no passing case.
            AssertFails(m_Ltc.DefaultJobs_Active, "Default jobs are not active");
        }

        [TestMethod]
        public void CustomSql_ServerErrorSurfaces()
        {
            // With the table gone, the check's query fails on the server. The error reaches the
            // test as a SqlException rather than an assertion failure, and its message carries the
            // server's text.
            Execute("DROP TABLE IF EXISTS INSTALLED_MODULE_RM");
            var e = Assert.ThrowsExactly<SqlException>(m_Ltc.Tc_Installed);
            StringAssert.Contains(e.Message, "no such table: INSTALLED_MODULE_RM");
        }

        internal static void AssertFails(Action check, string message)
        {
            // ThrowsExactly rejects subclasses, and Contains matches the expected message as a
            // substring of the failure text.
            var e = Assert.ThrowsExactly<AssertFailedException>(check);
            StringAssert.Contains(e.Message, message);
        }

        internal static void Execute(string sql)
        {
            var settings = ConfigurationManager.AppSettings;
            // Server and database come from the app settings. A new connection is opened and
            // disposed on each call, so every setup batch is finished before the check under test
            // runs.
            using (var connection = new SqlConnection($"Data Source={settings["SqlServer"]};Initial Catalog={settings["Database"]};Integrated Security=SSPI"))
            {
                connection.Open();
                // The whole string, with all its statements, is sent as one batch.
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }
    }
}
