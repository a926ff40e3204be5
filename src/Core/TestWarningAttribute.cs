using System;

namespace Alnenex.Diagnostics.Core
{
    /// <summary>
    /// An attribute for methods that represents diagnostics test, which
    /// gives warnings instead of errors
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class TestWarningAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TestWarningAttribute"/> class.
        /// </summary>
        public TestWarningAttribute() { }
    }
}
