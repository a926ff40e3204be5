using System;
using System.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Alnenex.Diagnostics.Core
{
    /// <summary>
    /// Marks a class of diagnostics tests: the host shows each result under its method's
    /// <see cref="TestDescriptionAttribute"/>, and a failure of a method marked with
    /// <see cref="TestWarningAttribute"/> as a warning (Inconclusive), not as an error.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class DiagnosticsTestClassAttribute : TestClassAttribute
    {
        /// <summary>
        /// Wraps the test method attribute of each method of the class.
        /// </summary>
        /// <param name="testMethodAttribute">The test method attribute on the method.</param>
        /// <returns>The attribute that runs the method.</returns>
        public override TestMethodAttribute GetTestMethodAttribute(TestMethodAttribute testMethodAttribute)
        {
            return new DiagnosticsTestMethodAttribute(base.GetTestMethodAttribute(testMethodAttribute));
        }

        private sealed class DiagnosticsTestMethodAttribute : TestMethodAttribute
        {
            private readonly TestMethodAttribute m_TestMethodAttribute;

            public DiagnosticsTestMethodAttribute(TestMethodAttribute testMethodAttribute)
            {
                m_TestMethodAttribute = testMethodAttribute;
            }

            public override TestResult[] Execute(ITestMethod testMethod)
            {
                var results = m_TestMethodAttribute.Execute(testMethod);
                var description = testMethod.GetAttributes<TestDescriptionAttribute>(false).FirstOrDefault();
                var isWarning = testMethod.GetAttributes<TestWarningAttribute>(false).Any();
                foreach (var result in results)
                {
                    result.DisplayName = description?.Description ?? result.DisplayName;
                    if (isWarning && result.Outcome == UnitTestOutcome.Failed)
                    {
                        result.Outcome = UnitTestOutcome.Inconclusive;
                    }
                }
                return results;
            }
        }
    }
}
