using System;

namespace SettingsExport
{
    /// <summary>
    /// Reprenset an attribute inside a scheme
    /// </summary>
    class Attribute
    {

        /// <summary>
        /// attr constraint
        /// </summary>
        public object _constraint;

        /// <summary>
        /// attr name
        /// </summary>
        public string _name;

        /// <summary>
        /// possible default values
        /// </summary>
        public System.Collections.ArrayList default_values;

        /// <summary>
        /// attribute help text
        /// </summary>
        public string _helpText;
    }
}
