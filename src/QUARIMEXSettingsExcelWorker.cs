using System;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using System.Reflection;
using System.Globalization;


namespace SettingsExport
{
    /// <summary>
    /// Takes care of Excel manipulation functions
    /// </summary>
    class QUARIMEXSettingsExcelWorker
    {
        #region attributes
        private string _path;

        public Microsoft.Office.Interop.Excel.Application _app;
        public Microsoft.Office.Interop.Excel._Workbook _book;
        public Microsoft.Office.Interop.Excel._Worksheet _wkst;
        #endregion


        #region constructors
        /**
         * \brief Class constructor.
         */
        public QUARIMEXSettingsExcelWorker()
        {
            // set US as current locale and create Excel application.
            try
            {
                // Forces en-US so that number parsing and the COM locale agree with the decimal
                // point used in min and max.
                System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
                _app = new Microsoft.Office.Interop.Excel.ApplicationClass();
            }
            catch (Exception e)
            {
                // When creating the application fails, the error is only written out, and the next
                // line then throws NullReferenceException.
                Console.Out.WriteLine(e.ToString());
            }

            // some possible properties
            _app.DisplayAlerts = false;
        }

        #endregion


        #region methods
        /**
         * \brief Opens an existing csv file.
         * \param iPath the path to the csv file that should be opened.
         */
        public int OpenCSVFile(string iPath)
        {
            Excel.Workbooks workbooks = _app.Workbooks;
            try
            {
                // Opened as editable (ReadOnly=false) and with repair on load. A failure is
                // logged and returns -1; _book then keeps its previous value and must not be used.
                _book = workbooks.Open(iPath, Type.Missing, false, Type.Missing, Type.Missing,
                Type.Missing, true, Excel.XlPlatform.xlWindows, Type.Missing, Type.Missing, false, Type.Missing,
                false, true, Excel.XlCorruptLoad.xlRepairFile);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Failed opening CSV file " + iPath);
                Console.Out.WriteLine(e.ToString());
                return -1;
            }
            return 0;
        }

        /**
         * \brief Opens an existing xls file.
         * \param iPath the path to the xls file that should be opened.
         */
        public int OpenXLSFile(string iPath)
        {
            Excel.Workbooks workbooks = _app.Workbooks;
            try
            {
                _book = workbooks.Open(iPath, Type.Missing, false, Type.Missing, Type.Missing,
                Type.Missing, true, Excel.XlPlatform.xlWindows, Type.Missing, Type.Missing, false, Type.Missing,
                false, true, Excel.XlCorruptLoad.xlRepairFile);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Failed opening XLS file " + iPath);
                Console.Out.WriteLine(e.ToString());
                return -1;
            }
            return 0;
        }

        /**
         * \brief Saves the active document as xls.
         * \param iPath a string, containing the path where the file should be written to.
         */
        public int SaveAsXLS(string iPath)
        {
            try
            {
                // Writes the XML Spreadsheet 2003 format, whatever the file extension says.
                _book.SaveAs(iPath, XlFileFormat.xlXMLSpreadsheet, null, null,
                    null, null, XlSaveAsAccessMode.xlExclusive,
                    XlSaveConflictResolution.xlLocalSessionChanges, null, null, null, null);
                Console.Out.WriteLine("\nSuccesfully saved XLS file " + iPath);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Failed saving XLS file " + iPath);
                Console.Out.WriteLine(e.ToString());
            }
            return 0;
        }

        /**
         * \brief Saves the active document as csv.
         * \param iPath a string, containing the path where the file should be written to.
         */
        public int SaveAsCSV(string iPath)
        {
            try
            {
                // CSV keeps only the first sheet's values; validation, formatting and locking are
                // lost.
                _book.SaveAs(iPath, Excel.XlFileFormat.xlCSV, null, null, null, null,
                    XlSaveAsAccessMode.xlExclusive, Excel.XlSaveConflictResolution.xlLocalSessionChanges, null, null, null, null);
                Console.Out.WriteLine("\nSuccesfully saved CSV file " + iPath);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Failed saving CSV file " + iPath);
                Console.Out.WriteLine(e.ToString());
            }
            return 0;
        }

        /**
         * \brief Close the active document
         */
        public void Close()
        {
            // Closes without saving. Call the SaveAs methods first.
            _book.Close(false, Type.Missing, false);
        }

        /**
         * \brief Quit excel.
         */
        public void Quit()
        {
            _app.Quit();
        }
    }
    #endregion 
}
