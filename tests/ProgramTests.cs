using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SettingsExport;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// Five attributes of the Display repository: Brightness has a decimal range, Mode an enum with
    /// a one-value default, Enabled a role that is only a space, Timeout no role element, and
    /// Levels a range with two default values.
    /// </summary>
    const string Metadata = @"<st:settings xmlns:st=""urn:settings""><st:Description name=""Display""><st:attributes>
  <st:attribute Name=""Brightness""><st:role>Screen brightness</st:role>
    <st:type><st:min>0.1</st:min><st:max>10</st:max><st:default><st:value>5</st:value></st:default></st:type></st:attribute>
  <st:attribute Name=""Mode""><st:role>Colour mode</st:role><st:detailedRole>Auto follows the day</st:detailedRole>
    <st:type><st:enum><st:value>Auto</st:value><st:value>Night</st:value></st:enum><st:default size=""1""><st:value>Auto</st:value></st:default></st:type></st:attribute>
  <st:attribute Name=""Enabled""><st:role> </st:role><st:type><st:default><st:value>TRUE</st:value></st:default></st:type></st:attribute>
  <st:attribute Name=""Timeout""><st:type><st:default><st:value>30</st:value></st:default></st:type></st:attribute>
  <st:attribute Name=""Levels""><st:role>Dimming levels</st:role>
    <st:type><st:min>0</st:min><st:max>100</st:max><st:default size=""2""><st:value>10</st:value><st:value>20</st:value></st:default></st:type></st:attribute>
</st:attributes></st:Description></st:settings>";

    /// <summary>
    /// Each data row is one attribute from the metadata above; the Levels value 10,20 spills into a
    /// tenth field past the nine headers.
    /// </summary>
    const string Csv = "Id,Path,Repository,Attribute,Type,Modified,Lock,Comment,Value\n"
        + "1,/d,Display,Brightness,Float,FALSE,Unlocked,,5\n"
        + "2,/d,Display,Mode,String,FALSE,Unlocked,,Auto\n"
        + "3,/d,Display,Enabled,Boolean,FALSE,Locked,,TRUE\n"
        + "4,/d,Display,Timeout,UnsignedInteger,FALSE,Unlocked,,30\n"
        + "5,/d,Display,Levels,Float,FALSE,Unlocked,,10,20\n";

    static readonly XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet", x = "urn:schemas-microsoft-com:office:excel";
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temporary folder,
    /// which the constructor below fills.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public ProgramTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "meta"));
        File.WriteAllText(Path.Combine(dir, "meta", "display.xml"), Metadata);
        Directory.CreateDirectory(Path.Combine(dir, "in"));
        File.WriteAllText(Path.Combine(dir, "in", "a.csv"), Csv);
    }

    (int exit, string output) Run(params string[] args)
    {
        // The working directory is the temporary folder, so the relative paths passed as arguments
        // resolve inside it.
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SettingsSpreadSheetCreator.dll"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        // Standard output is read to its end before waiting, so a child that writes more than the
        // pipe buffer holds cannot block while the test waits for it to exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    static XElement Data(XDocument sheet, int row, int column) =>
        sheet.Descendants(ss + "Row").Single(r => (int)r.Attribute(ss + "Index") == row)
            .Elements(ss + "Cell").SingleOrDefault(c => (int)c.Attribute(ss + "Index") == column)?.Element(ss + "Data");

    static string Cell(XDocument sheet, int row, int column) => (string)Data(sheet, row, column);

    /// <summary>
    /// Joins up to four children after the Range element, so R5C12 gives Type Whole, Qualifier
    /// GreaterOrEqual, Value 0 and ErrorTitle, as Whole|GreaterOrEqual|0|Invalid value.
    /// </summary>
    static string Validation(XDocument sheet, string range) =>
        string.Join("|", sheet.Descendants(x + "DataValidation").Single(v => (string)v.Element(x + "Range") == range)
            .Elements().Skip(1).Take(4).Select(e => (string)e));

    [Fact]
    public void CsvToSpreadsheet_OneFile()
    {
        Run("-xml", "meta", "-csv", "in/a.csv", "-xls", "a.xls");
        XDocument sheet = XDocument.Load(Path.Combine(dir, "a.xls"));

        // Each of the two Levels items takes two cells, and column 14 holds the second value,
        // which a later test edits.
        Assert.Equal(new[] { "Screen brightness", "0.1", "10", "5", "5" }, Enumerable.Range(9, 5).Select(c => Cell(sheet, 2, c)));
        Assert.Equal(new[] { "Dimming levels", "0", "100", "10", "10", "20", "20" }, Enumerable.Range(9, 7).Select(c => Cell(sheet, 6, c)));
        // Row 4 is Enabled, whose role is only a space, so the sheet shows Undocumented.
        Assert.Equal("Undocumented", Cell(sheet, 4, 9));
        Assert.Equal("Decimal|0.1|10|Invalid value", Validation(sheet, "R2C12"));
        Assert.Equal("List|\"Auto,Night\"|Invalid value|Please enter a valid attribute value", Validation(sheet, "R3C12"));
        Assert.Equal("List|\"TRUE,FALSE\"|Invalid value|Please enter a valid attribute value", Validation(sheet, "R4C12"));
        Assert.Equal("Whole|GreaterOrEqual|0|Invalid value", Validation(sheet, "R5C12"));
        Assert.Equal("Decimal|0|100|Invalid value", Validation(sheet, "R6C14"));
        Assert.Equal("1", (string)sheet.Descendants(ss + "Worksheet").Single().Attribute(ss + "Protected"));
    }

    [Fact]
    public void CsvToSpreadsheet_Folder()
    {
        Directory.CreateDirectory(Path.Combine(dir, "out"));
        Run("-xml", "meta", "-csv", "in", "-xls", "out");
        // In folder mode the output name is the input file name with .xls appended.
        Assert.True(File.Exists(Path.Combine(dir, "out", "a.csv.xls")));
    }

    [Fact]
    public void SpreadsheetToCsv_OneFileAndFolder()
    {
        Run("-xml", "meta", "-csv", "in/a.csv", "-xls", "a.xls");
        XDocument sheet = XDocument.Load(Path.Combine(dir, "a.xls"));
        // Changes the second Levels value from 20 to 25 in the saved sheet before it is converted
        // back to CSV.
        Data(sheet, 6, 14).Value = "25";
        Directory.CreateDirectory(Path.Combine(dir, "xls"));
        sheet.Save(Path.Combine(dir, "xls", "a.xls"));
        // This file has the spreadsheet extension but is not XML; the folder run still writes
        // a.xls.csv for the good file and nothing for this one.
        File.WriteAllText(Path.Combine(dir, "xls", "b.xls"), "not a spreadsheet");

        Run("-xml", "meta", "-xls", "xls/a.xls", "-csv", "a.csv");
        Directory.CreateDirectory(Path.Combine(dir, "out"));
        Run("-xml", "meta", "-xls", "xls", "-csv", "out");

        string[] expected = Csv.Replace("Levels,Float,FALSE,Unlocked,,10,20", "Levels,Float,TRUE,Unlocked,,10,25").Split('\n')[..^1];
        Assert.Equal(expected, File.ReadAllLines(Path.Combine(dir, "a.csv")).Select(l => l.TrimEnd(',')));
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "a.csv")), File.ReadAllText(Path.Combine(dir, "out", "a.xls.csv")));
        Assert.False(File.Exists(Path.Combine(dir, "out", "b.xls.csv")));
    }

    [Fact]
    public void MetadataErrorsGoToTheLogFile()
    {
        // Renaming Mode to Brightness gives the repository two attributes with the same name.
        File.WriteAllText(Path.Combine(dir, "meta", "display.xml"), Metadata.Replace("Name=\"Mode\"", "Name=\"Brightness\""));
        Run("-xml", "meta", "-csv", "in/a.csv", "-xls", "a.xls", "-log", "errors.log");
        string log = File.ReadAllText(Path.Combine(dir, "errors.log"));
        Assert.Contains("setting repository Display contains two attributes called Brightness", log);
        Assert.Contains("No role found for attribute Enabled in setting repository Display", log);
    }

    [Fact]
    public void NoDirectionGivesTheUsage()
    {
        // Neither -csv nor -xls is given, so no conversion direction is set.
        var (exit, output) = Run("-xml", "meta");
        Assert.NotEqual(0, exit);
        Assert.Contains("Syntax Error", output);
        Assert.Contains("Usage SettingsSpreadSheetCreator -xml", output);
    }

    [Fact]
    public void ExtractorReadsConstraintsDefaultsAndRoles()
    {
        // A repository with no attributes is read first, and Display must still load afterwards
        // into the same _GlobalList, which is keyed by repository and then by attribute name.
        File.WriteAllText(Path.Combine(dir, "empty.xml"), @"<st:settings xmlns:st=""urn:settings""><st:Description name=""Empty""/></st:settings>");
        SettingsXMLExtractor extractor = new SettingsXMLExtractor(null);
        foreach (string file in new[] { "empty.xml", "meta/display.xml" })
        {
            extractor.Open(Path.Combine(dir, file));
            extractor.RetrieveAttributes();
            extractor.Close();
        }
        System.Collections.Hashtable display = (System.Collections.Hashtable)extractor._GlobalList["Display"];
        SettingsExport.Attribute Attr(string name) => (SettingsExport.Attribute)display[name];

        MinMaxConstraint range = (MinMaxConstraint)Attr("Brightness")._constraint;
        Assert.Equal(("0.1", "10"), (range.min, range.max));
        Assert.Equal("Auto,Night", ((EnumConstraint)Attr("Mode")._constraint).getListString());
        Assert.Equal("Colour mode", Attr("Mode")._helpText);
        Assert.Equal(new object[] { "Auto" }, Attr("Mode").default_values.ToArray());
        Assert.Equal(new object[] { "10", "20" }, Attr("Levels").default_values.ToArray());
        Assert.Null(Attr("Enabled")._constraint);
        Assert.Equal("Undocumented", Attr("Enabled")._helpText);
        // Timeout has no role element at all and gets the same text as Enabled's blank role.
        Assert.Equal(("Undocumented", "30"), (Attr("Timeout")._helpText, (string)Attr("Timeout").default_values[0]));
        Assert.Equal(5, display.Count);
    }
}
