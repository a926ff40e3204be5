/*
 * Checks data consistency of the TK tables. Each MSTest method hands one query from the SQL
 * members, together with a failure message, to CheckCustomSql, which this class inherits rather
 * than declares. The methods share no state and each runs independently.
 */
using Alnenex.Diagnostics.Core;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Alnenex.Diagnostics.Diagnostics
{
    /// <summary>
    /// Adds no fields or helpers of its own; every test is a query and message pair.
    /// </summary>
    [DiagnosticsTestClass]
    public class TkDiagnostics : SqlTestBase
    {
        #region EmpcodEmployee

        [TestMethod]
        [TestCategory("TK - Employee")]
        [TestDescription("Tables EMPCOD and EMPLOYEE are synchronized")]
        public void EmpcodEmployee_Synchronized()
        {
            // The query text lives in SQL.Tk_EmpcodEmployee_Synchronized. How its result decides
            // pass or fail is up to CheckCustomSql; this method only supplies the message shown on
            // failure.
            CheckCustomSql(SQL.Tk_EmpcodEmployee_Synchronized, "Tables EMPCOD and EMPLOYEE are not synchronized");
        }

        #endregion
        #region Employee

        [TestMethod]
        [TestCategory("TK - Employee")]
        [TestDescription("All employees have IBrowse profile")]
        public void Employee_WithoutProfile()
        {
            CheckCustomSql(SQL.Tk_Employee_WithoutProfile, "Employee is referenced to non-existent IBrowse profile");
        }

        #endregion
        #region Employee

        [TestMethod]
        [TestCategory("TK - Employee")]
        [TestDescription("All employees have Valid HireDate")]
        public void Employee_WithoutHireDate()
        {
            CheckCustomSql(SQL.Tk_Employee_WithoutHireDate, "Employee has no Valid HireDate");
        }

        #endregion
        #region EmpvarEmployee

        [TestMethod]
        [TestCategory("TK - Employee")]
        [TestDescription("Tables EMPVAR and EMPLOYEE are synchronized")]
        public void EmpvarEmployee_Synchronized()
        {
            CheckCustomSql(SQL.Tk_EmpvarEmployee_Synchronized, "Tables EMPVAR and EMPLOYEE are not synchronized");
        }

        #endregion
        #region Employee

        [TestMethod]
        [TestCategory("TK - Employee")]
        [TestDescription("All employees have Email & Email2")]
        public void Employee_WithoutEmailOrEmail2()
        {
            CheckCustomSql(SQL.Tk_Employee_WithoutEmailOrEmail2, "Employee has no data in Email or Email2 properties");
        }

        #endregion

        #region Language

        [TestMethod]
        [TestCategory("TK - General")]
        [TestDescription("Language1 and Language3 should be same")]
        public void Language1Language3_AreSame()
        {
            CheckCustomSql(SQL.Tk_Language1Language3_AreSame, "Language1 and Language3 are different");
        }

        #endregion

        #region User

        /// <summary>
        /// Because each test is separate, one failing query does not keep the others from running.
        /// </summary>
        [TestMethod]
        [TestCategory("TK - General")]
        [TestDescription("All users attached to active employee number")]
        public void User_WithoutActiveEmployee()
        {
            CheckCustomSql(SQL.Tk_User_WithoutActiveEmployee, "Users is referenced to not active employee");
        }

        #endregion
    }
}
