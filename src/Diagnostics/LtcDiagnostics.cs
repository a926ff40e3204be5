/*
 * Diagnostics checks for a scheduling database. Each test method hands either a query from the SQL
 * members or a table name to SqlTestBase, and passes only when the query's first value is zero.
 * Every call here uses the overloads without a database argument, so all checks run against the
 * Database setting. TestCategory splits them into three groups: General checks of modules and
 * settings, Track checks for references to missing entities, and Read Model checks that a table is
 * not empty. Each test opens its own connection and shares only the configuration values, so the
 * tests can run in any order.
 */
using Alnenex.Diagnostics.Core;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Alnenex.Diagnostics.Diagnostics
{
    [DiagnosticsTestClass]
    public class LtcDiagnostics : SqlTestBase
    {
        /// <summary>
        /// The string given to CheckCustomSql is the assertion message and appears only when the
        /// query's first value is non-zero. It therefore describes the failing state, while
        /// TestDescription states the expected state.
        /// </summary>
        [TestMethod]
        [TestCategory("LTC - Track")]
        [TestDescription("SC_ASSIGNMENT is referenced to nonexistent Track")]
        public void Assignment_WithUnknownTrack()
        {
            CheckCustomSql(SQL.Ltc_Assignment_WithUnknownTrack, "SC_ASSIGNMENT is referenced to nonexistent Track");
        }

        [TestMethod]
        [TestCategory("LTC - Read Model")]
        [TestDescription("SC_AVAILABLE_EMPLOYEES_RM has records.")]
        public void AvailableEmployeesRm_HasRecords()
        {
            // Passes when the table has at least one row. CheckTableHasRecords builds the query
            // from this name, so the name must be a table reachable in the Database catalog.
            CheckTableHasRecords("SC_AVAILABLE_EMPLOYEES_RM");
        }

        [TestMethod]
        [TestCategory("LTC - Track")]
        [TestDescription("SC_BIDLINE_TRACK is referenced to nonexistent Track")]
        public void BidlineDefinition_WithUnknownTrack()
        {
            CheckCustomSql(SQL.Ltc_BidlineDefinition_WithUnknownTrack, "SC_BIDLINE_TRACK is referenced to nonexistent Track");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("DADMINS should not be Active")]
        public void Dadmins_NotActive()
        {
            // For the NotActive checks, the query must return 0 when the setting is off. The
            // message describes the active state that a non-zero value signals.
            CheckCustomSql(SQL.Ltc_Dadmins_NotActive, "DADMINS is Active");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("Default jobs should be active")]
        public void DefaultJobs_Active()
        {
            CheckCustomSql(SQL.Ltc_DefaultJobs_Active, "Default jobs are not active");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("DTCVALJ should not be Active")]
        public void Dtcvalj_NotActive()
        {
            CheckCustomSql(SQL.Ltc_Dtcvalj_NotActive, "DTCVALJ is Active ");
        }

        /// <summary>
        /// This is the only test in this class that carries TestWarning. Its assertion is the same
        /// as in the other read-model checks, so any difference in how a failure is reported comes
        /// from whatever reads that attribute.
        /// </summary>
        [TestWarning]
        [TestMethod]
        [TestCategory("LTC - Read Model")]
        [TestDescription("SC_EMPLOYEE_ABSENCE_REQUEST_RM has records")]
        public void EmployeeAbsenceRequestRm_HasRecords()
        {
            CheckTableHasRecords("SC_EMPLOYEE_ABSENCE_REQUEST_RM");
        }

        [TestMethod]
        [TestCategory("LTC - Read Model")]
        [TestDescription("SC_EMPLOYEE_SUITABILITY_RAW_DATA_RM has records")]
        public void EmployeeSuitabilityRawDataRm_HasRecords()
        {
            CheckTableHasRecords("SC_EMPLOYEE_SUITABILITY_RAW_DATA_RM");
        }

        [TestMethod]
        [TestCategory("LTC - Read Model")]
        [TestDescription("SC_EMPLOYEE_SUITABILITY_RM has records")]
        public void EmployeeSuitabilityRm_HasRecords()
        {
            CheckTableHasRecords("SC_EMPLOYEE_SUITABILITY_RM");
        }

        [TestMethod]
        [TestCategory("LTC - Read Model")]
        [TestDescription("Employees are synchronized with SC_EMPLOYEE_SUITABILITY_RM")]
        public void EmployeeSuitability_Synchronized()
        {
            // Unlike the HasRecords checks, this compares content through a custom query. A
            // non-empty SC_EMPLOYEE_SUITABILITY_RM can still fail here if the query finds it out
            // of step with the employees.
            CheckCustomSql(SQL.Ltc_EmployeeSuitability_Synchronized, "Employees are not synchronized with SC_EMPLOYEE_SUITABILITY_RM");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("At least one employee enabled for scheduling.")]
        public void Employees_EnabledForScheduling()
        {
            // Because zero means pass, the query for an "at least one" rule has to return 0 when
            // one or more employees qualify and non-zero when none do.
            CheckCustomSql(SQL.Ltc_Employees_EnabledForScheduling, "No employees enabled for scheduling");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("Job Scheduling is Active")]
        public void JobScheduling_Active()
        {
            CheckCustomSql(SQL.Ltc_JobScheduling_Active, "Job Scheduling is not Active");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("Length of level 1 and 4 should be <= 6 and 4 characters")]
        public void LengthOfLevel14_Less4()
        {
            // Runs SQL.Ltc_LengthOfLevel14_Less64. The rule in TestDescription is that level 1 may
            // have at most 6 characters and level 4 at most 4.
            CheckCustomSql(SQL.Ltc_LengthOfLevel14_Less64, "Length of level 1 and 4 <= 6 and 4 characters");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("Levels 1, 3 & 4 should be active")]
        public void Levels134_Active()
        {
            CheckCustomSql(SQL.Ltc_Levels134_Active, "Levels 1, 3 & 4 are not active");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("LTC module is installed")]
        public void LtcModule_Installed()
        {
            // This and Tc_Installed are positive checks: the query returns 0 when the module is
            // present. TsmModule_IsNotInstalled at the end checks the opposite case for another
            // module.
            CheckCustomSql(SQL.Ltc_LtcModule_Installed, "LTC module is not installed");
        }

        [TestMethod]
        [TestCategory("LTC - Read Model")]
        [TestDescription("SC_METRIC_EMPLOYEE_SCHEDULED_ACTUAL_RM has records")]
        public void MetricEmployeeScheduledActualRm_HasRecords()
        {
            // To add another read model to this group, add a method that passes its table name to
            // CheckTableHasRecords; no SQL member is needed.
            CheckTableHasRecords("SC_METRIC_EMPLOYEE_SCHEDULED_ACTUAL_RM");
        }

        [TestMethod]
        [TestCategory("LTC - Read Model")]
        [TestDescription("SC_METRIC_NEED_SCHEDULED_ACTUAL_RM has records")]
        public void MetricNeedScheduledActualRm_HasRecords()
        {
            CheckTableHasRecords("SC_METRIC_NEED_SCHEDULED_ACTUAL_RM");
        }

        [TestMethod]
        [TestCategory("LTC - Read Model")]
        [TestDescription("SC_NEED_SCHEDULED_COVERAGE_RM has records")]
        public void NeedScheduledCoverageRm_HasRecords()
        {
            CheckTableHasRecords("SC_NEED_SCHEDULED_COVERAGE_RM");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("ORDER & PROC Types should be the same as PROFS & SORT4 Types")]
        public void OrderProc_SameTypesOfProfsSort4()
        {
            // Compares the type settings of two pairs of entries. The query alone decides which
            // differences count as a failure.
            CheckCustomSql(SQL.Ltc_OrderProc_SameTypesOfProfsSort4, "ORDER & PROC Types have different types from PROFS & SORT4 Types");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("Related Levels are not Active")]
        public void RelatedLevels_NotActive()
        {
            CheckCustomSql(SQL.Ltc_RelatedLevels_NotActive, "Related Levels are Active");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("SC_SHIFT has all definitions for default shift")]
        public void Shift_MissingDefaultShift()
        {
            // The method name states the failing condition, while TestDescription states the
            // passing one. The query must return 0 when every default-shift definition exists in
            // SC_SHIFT.
            CheckCustomSql(SQL.Ltc_Shift_MissingDefaultShift, "SC_SHIFT hasn't all definitions for default shift");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("TC Security should not be Active")]
        public void TcSecurity_NotActive()
        {
            CheckCustomSql(SQL.Ltc_TcSecurity_NotActive, "TC Security is Active");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("TC Should be Installed")]
        public void Tc_Installed()
        {
            CheckCustomSql(SQL.Ltc_Tc_Installed, "TC is not installed");
        }

        [TestMethod]
        [TestCategory("LTC - Track")]
        [TestDescription("SC_TRACK is referenced to nonexistent Department")]
        public void Track_WithUnknownDepartment()
        {
            // The SC_TRACK checks differ only in which referenced entity the query looks up. Each
            // failure message names the entity type that was not found.
            CheckCustomSql(SQL.Ltc_Track_WithUnknownDepartment, "SC_TRACK is referenced to nonexistent Department");
        }

        [TestMethod]
        [TestCategory("LTC - Track")]
        [TestDescription("SC_TRACK is referenced to nonexistent Location")]
        public void Track_WithUnknownLocation()
        {
            CheckCustomSql(SQL.Ltc_Track_WithUnknownLocation, "SC_TRACK is referenced to nonexistent Location");
        }

        [TestMethod]
        [TestCategory("LTC - Track")]
        [TestDescription("SC_TRACK is referenced to nonexistent Plant")]
        public void Track_WithUnknownPlant()
        {
            CheckCustomSql(SQL.Ltc_Track_WithUnknownPlant, "SC_TRACK is referenced to nonexistent Plant");
        }


        [TestMethod]
        [TestCategory("LTC - Track")]
        [TestDescription("SC_TRACK is referenced to nonexistent Position")]
        public void Track_WithUnknownPosition()
        {
            CheckCustomSql(SQL.Ltc_Track_WithUnknownPosition, "SC_TRACK is referenced to nonexistent Position");
        }

        [TestMethod]
        [TestCategory("LTC - Track")]
        [TestDescription("SC_TRACK is referenced to nonexistent Shift")]
        public void Track_WithUnknownShift()
        {
            CheckCustomSql(SQL.Ltc_Track_WithUnknownShift, "SC_TRACK is referenced to nonexistent Shift");
        }

        [TestMethod]
        [TestCategory("LTC - Track")]
        [TestDescription("SC_TRACK is referenced to nonexistent Site")]
        public void Track_WithUnknownSite()
        {
            CheckCustomSql(SQL.Ltc_Track_WithUnknownSite, "SC_TRACK is referenced to nonexistent Site");
        }

        [TestMethod]
        [TestCategory("LTC - Read Model")]
        [TestDescription("SC_UNAVAILABLE_EMPLOYEES_RM has records")]
        public void UnavailableEmployeesRm_HasRecords()
        {
            CheckTableHasRecords("SC_UNAVAILABLE_EMPLOYEES_RM");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("SC_USER_SUITABILITY_DEFINITION is synchronized with USERS.")]
        public void UserSuitabilityDefinition_Synchronized()
        {
            CheckCustomSql(SQL.Ltc_UserSuitabilityDefinition_Synchronized, "SC_USER_SUITABILITY_DEFINITION is not synchronized with USERS");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("EMPVALJ is not Active")]
        public void ValidJobsByEmployee_NotActive()
        {
            CheckCustomSql(SQL.Ltc_ValidJobsByEmployee_NotActive, "EMPVALJ is Active");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("Shift duration is calculated and > 0")]
        public void ShiftDuration_GreaterThanZero()
        {
            // TestDescription requires a calculated duration greater than zero. The message
            // mentions only the <= 0 case; the query decides which rows count against the rule.
            CheckCustomSql(SQL.Ltc_ShiftDuration_GreaterThanZero, "Shift duration is <= 0");
        }
        
        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("All BL assignments in SC_ASSIGNMENT has relevant record in the SC_BIDLINE_EMPLOYEE")]
        public void Assignments_SyncedWithBidlineAssignment()
        {
            // The check runs in one direction, as described: every BL assignment in SC_ASSIGNMENT
            // needs a matching SC_BIDLINE_EMPLOYEE record.
            CheckCustomSql(SQL.Ltc_Assignments_SyncedWithBidlineAssignment, "BL assignments are not synced with SC_BIDLINE_EMPLOYEE");
        }

        [TestMethod]
        [TestCategory("LTC - General")]
        [TestDescription("TSM module shouldn't be installed")]
        public void TsmModule_IsNotInstalled()
        {
            // Its SQL member has no Ltc_ prefix, unlike every other query in this class. It still
            // runs against Database, and a non-zero result is reported as the module being
            // enabled.
            CheckCustomSql(SQL.TsmModule_IsNotInstalled, "TSM module is enabled");
        }
    }
}
