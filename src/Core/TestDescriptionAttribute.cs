using System;

namespace Alnenex.Diagnostics.Core
{
    /// <summary>
    /// The <see cref="TestDescriptionAttribute"/> type representation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class TestDescriptionAttribute : Attribute
    {
        /// <summary>
        /// Initializes new instance of the <see cref="TestDescriptionAttribute"/> type.
        /// </summary>
        /// <param name="description">The test description.</param>
        public TestDescriptionAttribute(string description)
        {
            // The text is shown as the test's human-readable name; only one is allowed per method.
            Description = description;
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; private set; }
    }
}
