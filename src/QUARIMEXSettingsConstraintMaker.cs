/*
 * Adds Excel data validation, cell locking and extra columns to the first worksheet of a settings
 * workbook, and can remove them again for csv output. Each data row, from row 2 on, is matched to
 * an Attribute by get_attr, which uses the scheme name in column 3 and the attribute name in
 * column 4 as keys into a two-level Hashtable. The other methods assume the column layout that
 * FormatXLSSheet produces: role in 9, min in 10, max in 11, first value in 12, and defaults placed
 * after each value. FormatXLSSheet creates that layout by inserting three columns at 9 and sets
 * currentFormat to ".xls", and FormatCSV undoes it only in that state.
 */
using System;
using System.Collections;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

/**
 * \brief This class takes a \c System.Collections.Hashtable having as key a scheme name and as value another hashtable containing as keys the attribute names and as values \c Attribute objects,
 *        that contain the attribute constraint, default values and help text.
 */
namespace SettingsExport
{
    /// <summary>
    /// Adds formatting and value constraints to the settings worksheet
    /// </summary>
    class QUARIMEXSettingsConstraintMaker
    {
        #region members
        /// <summary>
        /// The workbook whose first worksheet every method reads and changes; the constructor sets
        /// it once.
        /// </summary>
        private Microsoft.Office.Interop.Excel._Workbook _book;
        private Microsoft.Office.Interop.Excel.Application _app;
        /// <summary>
        /// Maps a scheme name to a Hashtable that maps an attribute name to an Attribute. get_attr
        /// casts both levels, so a value of any other type throws InvalidCastException.
        /// </summary>
        private Hashtable _table;
        /// <summary>
        /// Layout state compared by exact string: FormatXLSSheet acts only on ".csv" and then sets
        /// ".xls", and FormatCSV acts only on ".xls". Any other value makes both methods do
        /// nothing.
        /// </summary>
        string currentFormat;
        #endregion


        #region constructors
        /// <summary>
        /// The workbook and table references are stored as given, so later changes to the Hashtable
        /// are seen by every lookup. The format string must include the dot and match case, as in
        /// ".csv".
        /// </summary>
        public QUARIMEXSettingsConstraintMaker(Microsoft.Office.Interop.Excel._Workbook iBook, Hashtable iTable, string iInitialFormatString)
        {
            _book = iBook;
            _table = iTable;
            currentFormat = iInitialFormatString;
        }
        #endregion


        /// <summary>
        /// Cell indices are relative to the top-left cell of iUsed. Returns null when either name
        /// cell is empty, when the scheme is not in the table, or when the scheme has no such
        /// attribute, so every caller tests for null. Keys match by exact, case-sensitive string
        /// equality with the cell text.
        /// </summary>
        private Attribute get_attr(Microsoft.Office.Interop.Excel.Range iUsed, int iLineNumber)
        {
            // get scheme name
            Excel.Range range = (Excel.Range)iUsed.Cells[iLineNumber,3];
            string schemeName = "";
            if (range != null && range.Value2 != null)
                schemeName = range.Value2.ToString();

            // get attribute name
            range = (Excel.Range)iUsed.Cells[iLineNumber,4];
            string attributeName = "";
            if (range != null && range.Value2 != null)
                attributeName = range.Value2.ToString();

            // get hint object from table
            if (attributeName != "" && schemeName != "")
            {
                Hashtable secondHash = null;
                if (_table.ContainsKey(schemeName))
                {
                    secondHash = (Hashtable)_table[schemeName];
                    if (secondHash.ContainsKey(attributeName))
                    {
                        return (Attribute)secondHash[attributeName];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// adds constraints for values (if any)
        /// </summary>
        public void AddValuesConstraints()
        {
            Microsoft.Office.Interop.Excel.Sheets shs = _book.Worksheets;
            // Only the first worksheet is handled, because Excel collections start at index 1.
            Microsoft.Office.Interop.Excel.Worksheet excelWorksheet = (Microsoft.Office.Interop.Excel.Worksheet)shs.get_Item(1);
            Range used = excelWorksheet.UsedRange;
            // Row 1 holds the headers, so data starts at row 2.
            for (int i = 2; i <= used.Rows.Count; i++)
            {
                // get the hint object from the hashtable
                Attribute att = get_attr(used, i);
                // Column 5 holds the type name. A row with an empty type cell gets no validation
                // at all, even if the table has a constraint for it.
                Range range = (Excel.Range)used.Cells[i,5];
                // Boolean type
                if (range.Value2 != null)
                {
                    string currentType = range.Value2.ToString();
                    // Only the exact text "Boolean" gets a TRUE/FALSE drop-down, and only in the
                    // first value column, 12.
                    if (currentType == "Boolean")
                    {
                        string listFormula = "TRUE,FALSE";
                        range = (Microsoft.Office.Interop.Excel.Range)used.Cells[i,12];
                        range.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertStop, Type.Missing, listFormula, null);
                        range.Validation.InCellDropdown = true;
                        range.Validation.IgnoreBlank = false;
                        range.Validation.ErrorTitle = "Invalid value";
                        range.Validation.ErrorMessage = "Please enter a valid attribute value";
                        range.Validation.ShowError = true;
                    }


                    // unsigned type
                    bool has_constraint = false;
                    // has_constraint keeps the unsigned rule off rows whose table constraint sets
                    // its own validation below.
                    if (att != null)
                    {
                        if (att._constraint != null)
                            has_constraint = true;
                    }
                    // Contains matches any type name that includes "Unsigned", for example
                    // "UnsignedInt", and gives it a whole-number rule of at least 0 on column 12.
                    if (currentType.Contains("Unsigned") && !has_constraint)
                    {
                        range = (Microsoft.Office.Interop.Excel.Range)used.Cells[i, 12];
                        range.Validation.Add(XlDVType.xlValidateWholeNumber, XlDVAlertStyle.xlValidAlertStop,
                          XlFormatConditionOperator.xlGreaterEqual, 0, null);
                        range.Validation.IgnoreBlank = false;
                        range.Validation.ErrorTitle = "Invalid value";
                        range.Validation.ErrorMessage = "Please enter a valid attribute value";
                        range.Validation.ShowError = true;
                    }


                    // constraints in comments
                    if (att != null)
                    {
                        if (att._constraint != null)
                        {
                            // The check compares exact types, so only objects of exactly
                            // EnumConstraint or MinMaxConstraint match. Any other constraint
                            // object adds nothing.
                            Type type = att._constraint.GetType();
                            if (type == typeof(EnumConstraint))
                            {
                                // The values are joined with commas and used as the list source.
                                // For example, "Low" and "High" give "Low,High". A value that
                                // contains a comma would appear as two entries.
                                string listFormula = ((EnumConstraint)att._constraint).getListString();
                                range = (Microsoft.Office.Interop.Excel.Range)used.Cells[i,12];
                                range.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertStop, Type.Missing, listFormula, null);
                                range.Validation.InCellDropdown = true;
                                range.Validation.IgnoreBlank = false;
                                range.Validation.ErrorTitle = "Invalid value";
                                range.Validation.ErrorMessage = "Please enter a valid attribute value";
                                range.Validation.ShowError = true;
                                range.Validation.ShowInput = true;
                            }
                            else if (type == typeof(MinMaxConstraint))
                            {
                                // Value columns alternate with the default columns that
                                // InsertDefaults adds, so values sit at 12, 14, 16 and the loop
                                // steps by two.
                                int valueColumn = 12; // the first "Value" column
                                range = (Microsoft.Office.Interop.Excel.Range)used.Cells[i, valueColumn];

                                // Stops at the first empty value cell or past the used range's
                                // column count. For example, a row with values at 12 and 14 and
                                // nothing at 16 gets two rules.
                                while (range != null && range.Value2 != null
                                    && !(valueColumn > used.Columns.Count))
                                {
                                    // min and max are parsed again on each pass with the thread's
                                    // current culture. A non-numeric string throws FormatException
                                    // and ends the whole method part way. Example: min "0" and max
                                    // "10.5" give a decimal rule from 0 to 10.5 and the message
                                    // "...between 0 and 10.5".
                                    double min = double.Parse(((MinMaxConstraint)att._constraint).min);
                                    double max = double.Parse(((MinMaxConstraint)att._constraint).max);
                                    range.Validation.Add(XlDVType.xlValidateDecimal, XlDVAlertStyle.xlValidAlertStop,
                                        XlFormatConditionOperator.xlBetween, min, max);
                                    range.Validation.InCellDropdown = false;
                                    range.Validation.IgnoreBlank = false;
                                    range.Validation.ErrorTitle = "Invalid value";
                                    range.Validation.ErrorMessage = "Please enter a valid attribute value between "
                                        + ((MinMaxConstraint)att._constraint).min + " and "
                                        + ((MinMaxConstraint)att._constraint).max;
                                    range.Validation.ShowError = true;
                                    range.Validation.ShowInput = true;

                                    valueColumn += 2;
                                    range = (Microsoft.Office.Interop.Excel.Range)used.Cells[i, valueColumn];
                                }
                            }
                        }
                    }
                }
            }

            // Column widths are refitted once, after every row has been handled.
            excelWorksheet.Columns.AutoFit();
        }

        /**
         * \brief Performs the special xls formatting if the input is a csv type file.
         */
        public void FormatXLSSheet()
        {
            // Runs once per csv layout, because it sets currentFormat to ".xls" at the end and a
            // second call then does nothing. A null workbook is skipped.
            if (currentFormat == ".csv" && _book != null)
            {

                Excel.Worksheet excelWorksheet = (Excel.Worksheet)_book.Worksheets[1];

                // protect certain columns, and insert listbox in others
                for (int i = 1; i < 5; i++)
                {

                    ((Excel.Range)excelWorksheet.Cells[1,i]).EntireColumn.Locked = true;
                }
                ((Excel.Range)excelWorksheet.Cells[1, 6]).EntireColumn.Locked = false;
                // Column 6 gets a TRUE/FALSE list on every data row. The row count is read again
                // from UsedRange on each pass.
                for (int i = 2; i <= excelWorksheet.UsedRange.Rows.Count; i++)
                {
                    string listFormula = "TRUE,FALSE";
                    Excel.Range range = (Microsoft.Office.Interop.Excel.Range)excelWorksheet.Cells[i,6];
                    range.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertStop, Type.Missing,
                        listFormula, null);
                    range.Validation.InCellDropdown = true;
                    range.Validation.IgnoreBlank = false;
                    range.Validation.ErrorTitle = "Invalid parameter";
                    range.Validation.ErrorMessage = "Please enter TRUE or FALSE ";
                    range.Validation.ShowError = true;

                }

                ((Excel.Range)excelWorksheet.Cells[1, 7]).EntireColumn.Locked = false;
                // Column 7 gets an Unlocked/Locked list on every data row, using the same row
                // bounds.
                for (int i = 2; i <= excelWorksheet.UsedRange.Rows.Count; i++)
                {
                    string listFormula = "Unlocked,Locked";
                    Excel.Range range = (Excel.Range)excelWorksheet.Cells[i,7];
                    range.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertStop, Type.Missing,
                        listFormula, null);
                    range.Validation.InCellDropdown = true;
                    range.Validation.IgnoreBlank = false;
                    range.Validation.ErrorTitle = "Invalid parameter";
                    range.Validation.ErrorMessage = "Please enter Locked or Unlocked ";
                    range.Validation.ShowError = true;
                }

                ((Excel.Range)excelWorksheet.Cells[1, 8]).EntireColumn.Locked = true;
                // Rows whose type is exactly "Float" get the number format "0.#0" in column 9. The
                // three inserts below then shift that column to 12, the first value column.
                for (int i = 2; i <= excelWorksheet.UsedRange.Rows.Count; i++)
                {
                    Excel.Range range = (Excel.Range)excelWorksheet.Cells[i,5];
                    if (range.Value2 != null && range.Value2.ToString().CompareTo("Float") == 0)
                    {
                        range = (Excel.Range)excelWorksheet.Cells[i, 9];
                        range.NumberFormat = "0.#0";
                    }
                }
                // insert 3 columns for Attr. Role, Attr. Min, Attr. Max
                ((Excel.Range)excelWorksheet.Cells[1, 9]).EntireColumn.Insert(Type.Missing, Type.Missing);
                ((Excel.Range)excelWorksheet.Cells[1, 9]).EntireColumn.Insert(Type.Missing, Type.Missing);
                ((Excel.Range)excelWorksheet.Cells[1, 9]).EntireColumn.Insert(Type.Missing, Type.Missing);
                ((Excel.Range)excelWorksheet.Cells[1, 9]).Value2 = "Attribute role";
                ((Excel.Range)excelWorksheet.Cells[1, 9]).EntireColumn.Locked = true;
                ((Excel.Range)excelWorksheet.Cells[1, 10]).Value2 = "Attribute min";
                ((Excel.Range)excelWorksheet.Cells[1, 10]).EntireColumn.Locked = true;
                ((Excel.Range)excelWorksheet.Cells[1, 11]).Value2 = "Attribute max";
                ((Excel.Range)excelWorksheet.Cells[1, 11]).EntireColumn.Locked = true;
                // and values column
                ((Excel.Range)excelWorksheet.Cells[1, 12]).EntireColumn.Locked = false;

                // Column 13 gets "Value[1]", column 14 gets "Value[2]", and so on up to the used
                // range's last column. Column 12 keeps the header it already had.
                for (int i = 13; i <= excelWorksheet.UsedRange.Columns.Count; i++)
                {
                    ((Excel.Range)excelWorksheet.Cells[1, i]).Value2 = "Value[" + (i - 13 + 1).ToString() + "]";
                    ((Excel.Range)excelWorksheet.Cells[1, i]).EntireColumn.Locked = false;
                }

                ((Excel.Range)excelWorksheet.Cells[1, 1]).EntireRow.Font.Bold = true;
                ((Excel.Range)excelWorksheet.Cells[1, 1]).EntireRow.Interior.ColorIndex = 36;
                excelWorksheet.Columns.AutoFit();

                // Marks the layout as xls so that FormatCSV can undo it later.
                currentFormat = ".xls";
            }
        }

        /**
         * \brief If present, inserts the default values after the last Value[i] column.
         */
        public int InsertDefaults()
        {
            // Expects the FormatXLSSheet layout, with the first value in column 12, so the first
            // default column goes at 13.
            Excel.Worksheet excelWorksheet = (Excel.Worksheet)_book.Worksheets[1];
            Excel.Range used = excelWorksheet.UsedRange;

            // insert first column
            ((Excel.Range)excelWorksheet.Cells[1, 13]).EntireColumn.Insert(Type.Missing, Type.Missing);
            // currentColumn is the default column filled in this pass. index is the last default
            // column created, and index + 1 is the value column that follows it.
            int currentColumn = 13;

            bool defaultValueFound = true;
            int index = 13;
            // while there are default values to write, search for them and write accordingly
            while (defaultValueFound)
            {
                // Cleared before each pass, so the loop ends after a pass that finds no row with a
                // value after the last default column.
                defaultValueFound = false;
                for (int i = 2; i <= used.Rows.Count; i++)
                {
                    Excel.Range range = (Microsoft.Office.Interop.Excel.Range)used.Cells[i, 4];

                    if (range != null)
                    {
                        string attributeName = "";
                        if (range.Value2 != null)
                            attributeName = range.Value2.ToString();

                        // A default is written only when the row has an attribute name (column 4)
                        // and a value in the column to its left.
                        if (attributeName != "" && ((Excel.Range)excelWorksheet.Cells[i, currentColumn - 1]).Value2 != null)
                        {
                            // insert "Default" header
                            ((Excel.Range)excelWorksheet.Cells[1, currentColumn]).Value2 = "Default";

                            Attribute att = get_attr(used, i);

                            // Maps a default column to its index in default_values. Example:
                            // column 13 gives 0, column 15 gives 1, column 17 gives 2.
                            int indexObj = (currentColumn - 13) / 2;
                            // A row whose Attribute has fewer defaults than this position leaves
                            // the cell empty. Example: with two defaults, columns 13 and 15 are
                            // filled and column 17 stays empty for that row. A written default
                            // hides and locks the whole column.
                            if (att != null && att.default_values != null && indexObj < att.default_values.Count)
                            {
                                string val = att.default_values[indexObj].ToString();
                                // write attribute default
                                ((Excel.Range)excelWorksheet.Cells[i, currentColumn]).Value2 = val;
                                ((Excel.Range)excelWorksheet.Cells[i, currentColumn]).EntireColumn.Hidden = true;
                                ((Excel.Range)excelWorksheet.Cells[i, currentColumn]).EntireColumn.Locked = true;
                            }
                        }
                        // insert the next attribute if there's any default
                        if (((Excel.Range)excelWorksheet.Cells[i, index + 1]).Value2 != null
                            && ((Excel.Range)excelWorksheet.Cells[i, index + 1]).Value2.ToString() != "")
                        {
                            // Only the first row with a further value inserts the next default
                            // column, so each pass adds one column however many rows qualify.
                            // Trace: if any row has a value in column 14, column 15 is inserted,
                            // index becomes 15, and the next pass fills defaults there with
                            // indexObj 1.
                            if (!defaultValueFound)
                            {
                                ((Excel.Range)excelWorksheet.Cells[1, index + 2]).EntireColumn.Insert(Type.Missing, Type.Missing);
                                index += 2;
                            }
                            defaultValueFound = true;
                        }
                    }
                }
                // The next pass fills the column that was just inserted.
                currentColumn = index;
            }

            excelWorksheet.Columns.AutoFit();

            // Always returns 0, so failures show only as exceptions.
            return 0;
        }

        /**
         * \brief Inserts the attr min and max values (takes them from MinMax constraints).
         */
        public int InsertMinMax()
        {
            Excel.Worksheet excelWorksheet = (Excel.Worksheet)_book.Worksheets[1];
            Excel.Range used = excelWorksheet.UsedRange;

            // Only rows with exactly a MinMaxConstraint change. Their min and max strings are
            // written unparsed into columns 10 and 11, and all other rows keep those cells as they
            // were.
            for (int i = 2; i <= used.Rows.Count; i++)
            {
                Attribute att = get_attr(used, i);

                if (att != null && att._constraint != null && att._constraint.GetType() == typeof(MinMaxConstraint))
                {
                    ((Excel.Range)excelWorksheet.Cells[i, 10]).Value2 = ((MinMaxConstraint)att._constraint).min;
                    ((Excel.Range)excelWorksheet.Cells[i, 11]).Value2 = ((MinMaxConstraint)att._constraint).max;
                }
            }
            excelWorksheet.Columns.AutoFit();


            return 0;
        }

        /**
         * \brief Inserts the attr roles (takes them from attr helpText).
         */
        public int InsertRoles()
        {
            Excel.Worksheet excelWorksheet = (Excel.Worksheet)_book.Worksheets[1];
            Excel.Range used = excelWorksheet.UsedRange;

            for (int i = 2; i <= used.Rows.Count; i++)
            {
                Attribute att = get_attr(used, i);
                // Any matched attribute writes its help text into column 9, even when that text is
                // null.
                if (att != null)
                    ((Excel.Range)excelWorksheet.Cells[i, 9]).Value2 = att._helpText;
            }
            excelWorksheet.Columns.AutoFit();

            return 0;
        }

        /**
         * \brief Perform transformations needed for csv type file (column cleanup etc.)
         */
        public void FormatCSV()
        {
            // Acts only after FormatXLSSheet, or when the workbook was given ".xls" at
            // construction. currentFormat stays ".xls" afterwards.
            if (currentFormat == ".xls")
            {
                Excel.Worksheet excelWorksheet = (Excel.Worksheet)_book.Worksheets[1];
                Excel.Range used = excelWorksheet.UsedRange;

                // The sheet is unprotected first because ProtectSheet locks contents and forbids
                // deleting columns, so the writes and deletions below would otherwise fail.
                UnProtectSheet();

                // all lines except the first one
                for (int i = 2; i <= used.Rows.Count; i++)
                {
                    // all "Value" columns
                    int j = 0;
                    // Pairs each value (12, 14, ...) with its default in the next column, and
                    // stops at the first pair where either cell is empty. Example: value 5 with
                    // default 3 sets column 6 of that row to "TRUE". Equal values leave column 6
                    // as it was.
                    for (j = 0; ((Excel.Range)excelWorksheet.Cells[i, j + 12]).Value2 != null
                        && ((Excel.Range)excelWorksheet.Cells[i, j + 12 + 1]).Value2 != null; j += 2)
                    {
                        // flag the attribute when a value differs from the next column
                        if ((((Excel.Range)excelWorksheet.Cells[i, j + 12]).Value2).ToString() !=
                            ((Excel.Range)excelWorksheet.Cells[i, j + 12 + 1]).Value2.ToString())
                            ((Excel.Range)excelWorksheet.Cells[i, 6]).Value2 = "TRUE";
                    }
                }

                // delete role, min and max columns
                for (int i = 0; i < 3; i++)
                    ((Excel.Range)excelWorksheet.Cells[1, 9]).EntireColumn.Delete(Type.Missing);

                // used is read again after the three deletions. Deleting every second column from
                // the right, down to 10, removes the default columns. The second loop then blanks
                // any headers left over past column 9.
                used = excelWorksheet.UsedRange;
                // Example: with values at 9, 11 and 13 and defaults at 10, 12 and 14, the count is
                // 14, so columns 14, 12 and 10 are deleted from right to left. This keeps the
                // lower indices stable and leaves the values in columns 9 to 11.
                int col;
                // delete "Default" columns, if any
                for (col = used.Columns.Count; col >= 10; col -= 2)
                    ((Excel.Range)excelWorksheet.Cells[1, col]).EntireColumn.Delete(Type.Missing);
                // used is not read again after the default deletions, so this loop covers the
                // sheet's former width.
                for (col = used.Columns.Count; col >= 10; col--)
                    ((Excel.Range)excelWorksheet.Cells[1, col]).Value2 = "";
            }
        }

        /**
         * \brief Protects the current sheet
         */
        public void ProtectSheet()
        {
            ((Excel.Worksheet)_book.Worksheets[1]).Protect(
                null, // password
                null, // drawingObjects
                true, // contents
                null, // scenarios
                false, // userInterfaceOnly
                true, // allowFormattingCells
                true, // allowFormattingColumns
                true, // allowFormattingRows
                false, // allowInsertingColumns
                false, // allowInsertingRows
                false, // allowInsertingHyperlinks
                false, // allowDeletingColumns
                false, // allowDeletingRows
                true, // allowSorting
                true, // allowFiltering
                false); // allowUsingPivotTables
        }

        /**
         * \brief Unprotects the current sheet
         */
        public void UnProtectSheet()
        {
            ((Excel.Worksheet)_book.Worksheets[1]).Unprotect(null); // password
        }

    }
}
