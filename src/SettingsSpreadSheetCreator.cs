/*
 * Converts settings spreadsheets between CSV and XLS, in either direction, using metadata read
 * from a directory of XML files. Main first checks that a registered Excel automation version
 * exists. It then parses the command-line flags and loads every XML file into a
 * SettingsXMLExtractor. Its table of settings, together with the workbook opened by a single
 * QUARIMEXSettingsExcelWorker, is handed to a QUARIMEXSettingsConstraintMaker for each file. The
 * input may be one file, or a directory whose matching files are each converted into the output
 * directory.
 */
using System;
using System.IO;
using System.Reflection;

using Microsoft.Win32;

namespace SettingsExport
{
	internal class SettingsSpreadSheetCreator
	{		

		/// <summary>
		/// Prints the usage text and ends the process with exit code -1, so no code after a call to
		/// it runs.
		/// </summary>
		public static void UsageExit()
		{
			Console.Out.WriteLine("Syntax Error");
			Console.Out.WriteLine("Usage SettingsSpreadSheetCreator -xml xml_metadata_directory -csv csv_files_dir -xls spreadsheet_files_dir ");
			Environment.Exit(-1);
		}

		/* Returns true if the ProgID is known to exist */
		static bool XLVersion(string progID) 
		{
			// Probes one Excel version by creating and at once releasing an instance of the
			// ProgID. If GetTypeFromProgID finds no registered type, the interop assembly is
			// searched for a type carrying that ProgId. If neither gives a type, CreateInstance
			// receives null and throws ArgumentNullException, which is the only case that yields
			// false. Other exceptions are not caught here.
			bool found = true;
			object obj = null;
		
			try 
			{
				obj = Activator.CreateInstance(
					Type.GetTypeFromProgID(progID) ?? Array.Find(typeof(Microsoft.Office.Interop.Excel.ApplicationClass).Assembly.GetTypes(),
						t => t.GetCustomAttribute<System.Runtime.InteropServices.ProgIdAttribute>()?.Value == progID));
			}
			catch (ArgumentNullException) 
			{
				found = false;
			}
			finally 
			{
				if (obj != null && System.Runtime.InteropServices.Marshal.IsComObject(obj))
				{
					System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
					obj=null;
				}
			}
			return found;
		}
		
		//entry point of the application
		static void Main(string[] args) 
		{
			
			int state=0;
			string xmls_path="", csv_path="", xls_path="", log_file=null;
			
			bool excelExists2003=true;
			bool excelExists2007=true;
			bool excelExists2010=true;
			bool excelExists2013=true;
			
			excelExists2003 = XLVersion("Excel.Application.11");
			excelExists2007 = XLVersion("Excel.Application.12");
			excelExists2010 = XLVersion("Excel.Application.14");
			excelExists2013 = XLVersion("Excel.Application.15");
			
			

			// Only when all four probes fail does the program stop.
			if ((!excelExists2003)&&(!excelExists2007)&&(!excelExists2010)&&(!excelExists2013))
			{
				Console.Out.WriteLine("No compatible excel version was found exiting \n");
				UsageExit();
			}

			
			// Each flag consumes the following argument as its value. Whichever of -csv or -xls
			// comes first sets the direction, and its directory is the input. For example, "-csv a
			// -xls b" gives state 1, reading CSV from a and writing XLS to b. Reversing the order
			// gives state 2.
			for(int i=0;i<args.Length;++i)
			{
				if (args[i]=="-xml")
				{
					xmls_path=args[++i];
					Console.Out.WriteLine(args[i]+i);
				}
				if (args[i]=="-csv")
				{
					if (state==0)
						state=1;
					csv_path=args[++i];
				}
				if (args[i]=="-xls")
				{
					if (state==0)
						state=2;
					xls_path=args[++i];
				}
				if (args[i]=="-log")
				{
					log_file=args[++i];
				}
			}

			
			String tmpPath;
			
			//creates the hastable that will contain info about the settings
			SettingsXMLExtractor extractor=new SettingsXMLExtractor(log_file);
			// A missing XML directory is only reported. Conversion still runs, with an empty
			// settings table.
			if (Directory.Exists(xmls_path))
			{
				//retrieve settings informations from XML files
				String[] xml_files=Directory.GetFiles(xmls_path,"*.xml");
				for(int i=0;i<xml_files.Length;++i)
				{
					extractor.Open(xml_files[i]);
					extractor.RetrieveAttributes();
					extractor.Close();
				}
			}
			else
			{
				Console.Out.WriteLine("XML directory "+xmls_path+" is incorrect or could not be opened");
			}
			
			String input_dir="", output_dir="", input_name="", output_name="";
			if (state==1) //csv to xls
			{
			   input_dir= csv_path;
			   output_dir=xls_path;
			   input_name="*.csv";
			   output_name=".xls";
			   
			}
			else //(state==2) xls to csv
			{
				// With neither -csv nor -xls given, state stays 0 and the program exits with the
				// usage text.
				if (state==2) 
				{
			   	    input_dir= xls_path;
			   	    output_dir=csv_path;
			        input_name="*.xls";
			        output_name=".csv";
				}
				else
				{
					UsageExit();
				}//end if xls to csv
			}//end if csv to xls
			
			QUARIMEXSettingsExcelWorker worker=new QUARIMEXSettingsExcelWorker();
			
			// When the input path is a single file rather than a directory, the output path is
			// used as the full name of the one output file. A failed open quits Excel and exits
			// with -1.
			if ((File.GetAttributes(input_dir) & FileAttributes.Directory) != FileAttributes.Directory)
			{
				if (state==1)
				{
					if (worker.OpenCSVFile(input_dir)!=0) { worker.Quit(); Environment.Exit(-1); }
					
					// The maker steps run in this fixed order on the open workbook before it is
					// saved.
					QUARIMEXSettingsConstraintMaker maker=new QUARIMEXSettingsConstraintMaker(worker._book,extractor._GlobalList,".csv");
					
					maker.FormatXLSSheet();
					maker.InsertRoles();
					maker.InsertMinMax();
					maker.InsertDefaults();
					maker.AddValuesConstraints();
					maker.ProtectSheet();
					worker.SaveAsXLS(output_dir);
					worker.Close();	
			    }
				else
				{
					if (state==2) 
					{
						if (worker.OpenXLSFile(input_dir)!=0) { worker.Quit(); Environment.Exit(-1); }
					
						QUARIMEXSettingsConstraintMaker maker=new QUARIMEXSettingsConstraintMaker(worker._book,extractor._GlobalList,".xls");
					
						maker.FormatCSV();
						
						worker.SaveAsCSV(output_dir);
						worker.Close();	
					}
				}//end csv to xls or xls to csv
				
			}
			else
			if (Directory.Exists(output_dir)&&(Directory.Exists(input_dir)))
			{
				// In directory mode, a file that fails to open is skipped and the loop continues.
				String[] input_files=Directory.GetFiles(input_dir,input_name);
			
				for(int k=0;k<input_files.Length;++k)
				{
					
					// If the path has no separator, LastIndexOf gives -1 and Substring(0) keeps
					// the whole path.
					int lastSlash=input_files[k].LastIndexOf(Path.DirectorySeparatorChar);
					
					if (state==1)
					{
						if (worker.OpenCSVFile(input_files[k])!=0) continue;
						
						QUARIMEXSettingsConstraintMaker maker=new QUARIMEXSettingsConstraintMaker(worker._book,extractor._GlobalList,".csv");
						
						maker.FormatXLSSheet();
						maker.InsertRoles();
						maker.InsertMinMax();
						maker.InsertDefaults();
						maker.AddValuesConstraints();
						maker.ProtectSheet();
						// The new extension is appended, not substituted. For example, "data.csv"
						// becomes "data.csv.xls" in the output directory.
						tmpPath=Path.Combine(output_dir, input_files[k].Substring(lastSlash+1)+output_name);
						worker.SaveAsXLS(tmpPath);
						worker.Close();	
				    }
					else
					{
						if (state==2) 
						{
							if (worker.OpenXLSFile(input_files[k])!=0) continue;
						
							QUARIMEXSettingsConstraintMaker maker=new QUARIMEXSettingsConstraintMaker(worker._book,extractor._GlobalList,".xls");
						
							maker.FormatCSV();
							
							tmpPath=Path.Combine(output_dir, input_files[k].Substring(lastSlash+1)+output_name);
							worker.SaveAsCSV(tmpPath);
							worker.Close();	
						}
					}//end csv to xls or xls to csv
				}//end forfile
				
			}//end xls to csv with folder
			
			// One worker is reused for every file, each closed after saving, and Excel is quit
			// once at the end.
			worker.Quit();
		}//end main
		
	}
}
