using System;
using System.Collections;

namespace SettingsExport
{
    /// <summary>
    /// A MinMax constraint holds the minimum and maximum values of an attribute
    /// </summary>
    class MinMaxConstraint
    {
        /// <summary>
        /// variable type
        /// </summary>
        private Type var_type;


        /// <summary>
        /// Min value
        /// </summary>
        public string min;


        /// <summary>
        /// Max value
        /// </summary>
        public string max;
    }


    /// <summary>
    /// an EnumConstraint can take various values from a finite set
    /// </summary>
    class EnumConstraint
    {
        /// <summary>
        /// list of values
        /// </summary>
        private ArrayList values;

        public EnumConstraint()
        {
            values = new ArrayList();
        }

        /// <summary>
        /// add a value to the list
        /// </summary>
        /// <param name="iVal">value to be added</param>
        public void AddValue(object iVal)
        {
            values.Add(iVal);
        }

        /// <summary>
        /// transforms list of values into a string
        /// </summary>
        /// <returns>list of values in a single string</returns>
        public string getListString()
        {
            string buff = "";
            for (int i = 0; i < values.Count; i++)
            {
                // Joins the values in the order they were added, with no spaces. Example: "A", "B"
                // gives "A,B"; an empty list gives "".
                buff += values[i].ToString();
                if (i != values.Count - 1)
                    buff += ",";
            }
            return buff;
        }
    }

}
