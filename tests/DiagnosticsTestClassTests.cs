/*
 * Runs two LtcDiagnostics checks the way the host does: it builds the test method attribute
 * through DiagnosticsTestClassAttribute, lets it run each check through CheckMethod, and asserts
 * the outcome and display name it reports. CheckMethod stands in for the host's ITestMethod. It
 * works by reflection: each call makes a fresh instance of the check's class, and any exception
 * the check throws becomes a Failed result. The tables the checks read are created empty through
 * SqlChecksTests.Execute, so both checks fail, and only the warning mark decides how each failure
 * is shown.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Alnenex.Diagnostics.Core;
using Alnenex.Diagnostics.Diagnostics;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Alnenex.Diagnostics.Tests
{
    /// <summary>
    /// How the host reports a check through <see cref="DiagnosticsTestClassAttribute"/>.
    /// </summary>
    [TestClass]
    public class DiagnosticsTestClassTests
    {
        [TestMethod]
        public void FailedWarningCheck_IsInconclusiveUnderItsDescription()
        {
            // Both tables are created with no rows, so both checks fail. The assertions below then
            // show only how the attribute reports each failure.
            SqlChecksTests.Execute("DROP TABLE IF EXISTS SC_EMPLOYEE_ABSENCE_REQUEST_RM; CREATE TABLE SC_EMPLOYEE_ABSENCE_REQUEST_RM (Id INT);" +
                                   "DROP TABLE IF EXISTS SC_AVAILABLE_EMPLOYEES_RM; CREATE TABLE SC_AVAILABLE_EMPLOYEES_RM (Id INT)");
            // The test expects this check to carry TestWarningAttribute and a
            // TestDescriptionAttribute with the text asserted below. Its failure is turned into
            // Inconclusive and shown under that text.
            var warning = Run("EmployeeAbsenceRequestRm_HasRecords");
            Assert.AreEqual(UnitTestOutcome.Inconclusive, warning.Outcome);
            Assert.AreEqual("SC_EMPLOYEE_ABSENCE_REQUEST_RM has records", warning.DisplayName);
            // This check also fails on an empty table but is not reported as a warning, so its
            // outcome stays Failed.
            Assert.AreEqual(UnitTestOutcome.Failed, Run("AvailableEmployeesRm_HasRecords").Outcome);
        }

        private static TestResult Run(string checkName)
        {
            // The attribute is wrapped as the host wraps it. Execute then calls CheckMethod.Invoke
            // and rewrites the outcome and name of each result.
            var attribute = new DiagnosticsTestClassAttribute().GetTestMethodAttribute(new TestMethodAttribute());
            // Single asserts that exactly one result came back for the check.
            return attribute.Execute(new CheckMethod(typeof(LtcDiagnostics).GetMethod(checkName))).Single();
        }

        /// <summary>
        /// A check method as the host hands it to its test method attribute.
        /// </summary>
        private sealed class CheckMethod : ITestMethod
        {
            public CheckMethod(MethodInfo methodInfo)
            {
                MethodInfo = methodInfo;
            }

            public string TestMethodName => MethodInfo.Name;

            public string TestClassName => MethodInfo.DeclaringType.FullName;

            public Type ReturnType => MethodInfo.ReturnType;

            /// <summary>
            /// The checks take no parameters, so Invoke is given null arguments.
            /// </summary>
            public object[] Arguments => null;

            public ParameterInfo[] ParameterTypes => MethodInfo.GetParameters();

            public MethodInfo MethodInfo { get; }

            public TestResult Invoke(object[] arguments)
            {
                try
                {
                    // Each call gets a new instance of the declaring class, so no state carries
                    // over from one check to the next.
                    MethodInfo.Invoke(Activator.CreateInstance(MethodInfo.DeclaringType), arguments);
                    return new TestResult { Outcome = UnitTestOutcome.Passed };
                }
                catch (TargetInvocationException e)
                {
                    // Reflection wraps whatever the check throws. Unwrapping it keeps the
                    // AssertFailedException, or any other exception, as the failure reason.
                    return new TestResult { Outcome = UnitTestOutcome.Failed, TestFailureException = e.InnerException };
                }
            }

            public Task<TestResult> InvokeAsync(object[] arguments) => Task.FromResult(Invoke(arguments));

            public Attribute[] GetAllAttributes(bool inherit) => Attribute.GetCustomAttributes(MethodInfo, inherit);

            /// <summary>
            /// The cast holds because GetCustomAttributes with a type argument returns an array of
            /// that element type.
            /// </summary>
            public TAttributeType[] GetAttributes<TAttributeType>(bool inherit) where TAttributeType : Attribute
                => (TAttributeType[])Attribute.GetCustomAttributes(MethodInfo, typeof(TAttributeType), inherit);
        }
    }
}
