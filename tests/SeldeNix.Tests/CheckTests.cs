/*
 * Drives the import form end to end against each way an upload can be refused, and against the two
 * accepted forms that are not a lower-case zip. Each test builds an upload of caret-separated
 * lines with Zip and Line, fills the form for month 4 as admin with password secret, and presses
 * Load. It then compares the message boxes shown, in order, and where a report is made, the rows
 * of Errors.html as "row|column|description". A refused upload is also checked to leave
 * deductiondetail empty.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;
using static FormDriver;

/// <summary>
/// The tests share one database and one work folder, so they sit in the "form" collection, and
/// xUnit runs tests of the same collection one at a time.
/// </summary>
[Collection("form")]
public class CheckTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so db/schema.sql and the fixture run again before
    /// every test.
    /// </summary>
    public CheckTests()
    {
        LoadDatabase(Fixture);
    }

    /// <summary>
    /// Serves the tests that expect a report: it asserts the exact messages and the empty
    /// deductiondetail table, then reads Errors.html, which must exist when Load returns.
    /// </summary>
    private static string[] Run(string zip, params string[] expectedMessages)
    {
        using (var form = NewForm())
        {
            Fill(form, 4, zip, "admin", "secret");
            Assert.Equal(expectedMessages, Load(form));
            Assert.Equal("0", Psql("select count(*) from deductiondetail"));
            return ReportRows();
        }
    }

    [Fact]
    public void WrongFieldCountGivesTheReportAndItsLink()
    {
        // The good line's last field is empty, so cutting at its last caret leaves 26 fields
        // instead of 27; as the file's second line it is reported as row 2.
        string shortLine = Line().Substring(0, Line().LastIndexOf('^'));
        using (var form = NewForm())
        {
            Fill(form, 4, Zip("april", Line(), shortLine), "admin", "secret");
            Assert.Equal(new[] { "Failed During Importing" }, Load(form));
            Assert.Equal(new[] { "2|NA|Invalid no. of parameters present in Row No.2. Excepted parameters(excluding ^) are 27.No. of parameters present:26" }, ReportRows());
            Assert.Equal("0", Psql("select count(*) from deductiondetail"));
            Assert.True(Get<LinkLabel>(form, "lnkViewError").Visible);
            Assert.False(Get<LinkLabel>(form, "lnkSkipped").Visible);
            // The form is closed through its handler, and Errors.html is expected to be gone from
            // the work folder afterwards.
            Call(form, "btnClose_Click", form, System.EventArgs.Empty);
            Assert.True(form.IsDisposed);
            Assert.False(File.Exists(Path.Combine(WorkFolder, "Errors.html")));
        }
    }

    [Theory]
    [InlineData("", "Blank row not accepted check line No. 2")]
    [InlineData(null, "No Record(s) available to Import")]
    public void BlankLineAndEmptyFileAreRefused(string blank, string message)
    {
        string zip = blank == null ? Zip("april") : Zip("april", Line(), blank, Line());
        using (var form = NewForm())
        {
            Fill(form, 4, zip, "admin", "secret");
            Assert.Equal(new[] { message, "Failed During Importing" }, Load(form));
            Assert.Equal("0", Psql("select count(*) from deductiondetail"));
        }
    }

    [Theory]
    [InlineData("9999", "1|1|Branch Code (9999) doesn't exists.")]
    [InlineData("2002", "1|NA|Deductor Details are not available for the selected month of quarter for BranchCode (2002).")]
    public void BranchWithoutRecordsOrDeductorGivesTheReport(string branch, string row)
    {
        // Field 0 is the branch code: 9999 is in no companybranch row, while 2002 is a branch with
        // no deductor rows in the fixture.
        Assert.Equal(new[] { row }, Run(Zip("april", Line(0, branch)), "Some Error(s) occured while validating file\nClick on View Error(s) to see error(s) in File."));
    }

    [Fact]
    public void LineRulesGiveTheReport()
    {
        // Each line breaks one rule of the good line, and the expected report row numbers follow
        // the file's lines; the column is the field index plus one, so Line(1, "194B") is reported
        // in column 2. Where a line changes several fields, only the field named in the expected
        // row is reported. 20170431 is not a date, because April has 30 days.
        string zip = Zip("april",
            Line(1, "194B"),
            Line(2, ""),
            Line(4, "03"),
            Line(12, "0"),
            Line(13, "20170510"),
            Line(14, "X"),
            Line(15, "0"),
            Line(18, "1000"),
            Line(1, "195", 14, "Y", 22, "4", 24, "US"),
            Line(14, "Y", 22, "2", 25, "X123"),
            Line(1, "195"),
            Line(13, "20170431"),
            Line(21, "20170431"),
            Line(21, "20170710"));
        Assert.Equal(new[]
        {
            "1|2|Section should be either 194A/195.",
            "2|3|Specify Deductee Name.",
            "3|5|Specify either 01 or 02",
            "4|13|Amount of payment should be greater than zero.",
            "5|14|Paid/Credited date should be with in the selected month of Financial year",
            "6|15|Non Deduction Entry Should be 'Y' or 'N'",
            "7|16|IT Rate Should be greater than Zero.",
            "8|19|Surcharge Amount specified,So Surcharge rate should be specified.",
            "9|23|Non-Deduction Reason specified is applicable only for section 194A",
            "10|26|Specify valid UIN",
            "11|25|For Section 195 Bank Country Code is mandatory.",
            "12|14|Paid/Credited date should be in DD/MM/YYYY format",
            "13|22|Tax Deducted date should be in yyyyMMdd format",
            "14|22|Specified Tax Deducted date should not be that of previous quarter."
        }, Run(zip, "No records imported"));
    }

    [Fact]
    public void LockedQuarterIsRefusedBeforeTheWorkFolderIsTouched()
    {
        // April belongs to quarter 1. NewForm deletes the work folder first, so its absence
        // afterwards shows the lock refused the upload before the folder was made.
        Psql("update settings set lockq1 = true");
        using (var form = NewForm())
        {
            Fill(form, 4, Zip("april", Line()), "admin", "secret");
            Assert.Equal(new[] { "Quarter is locked.\n cannot Import" }, Load(form));
            Assert.False(Directory.Exists(WorkFolder));
        }
    }

    [Theory]
    [InlineData(".zip", "april,may", "Invalid Zip File")]
    [InlineData(".zip", "april.txt", "Invalid Zip File")]
    [InlineData(".csv", "april", "Select only Zip File")]
    public void UploadRefusesOtherThanAZipOfOneFileWithoutExtension(string extension, string entries, string message)
    {
        // The three refusals are a zip with two entries, a zip whose entry has an extension, and a
        // good zip renamed to .csv; in each case the uploaded file must still exist afterwards.
        string zip = Zip(entries.Split(','), Line());
        File.Move(zip, zip + extension);
        using (var form = NewForm())
        {
            Fill(form, 4, zip + extension, "admin", "secret");
            Assert.Equal(new[] { message }, Load(form));
            Assert.True(File.Exists(zip + extension));
        }
    }

    [Theory]
    [InlineData(".ZIP")]
    [InlineData(".txt")]
    public void UploadTakesAnUpperCaseZipAndATextFile(string extension)
    {
        // The .ZIP case moves a good zip to an upper-case extension, while the .txt case writes
        // the good line as plain text with no zip; either way one row is imported.
        string file = Path.Combine(Path.GetTempPath(), "seldenix-" + System.Guid.NewGuid().ToString("N") + extension);
        if (extension == ".txt")
            File.WriteAllText(file, Line());
        else
            File.Move(Zip("april", Line()), file);
        using (var form = NewForm())
        {
            Fill(form, 4, file, "admin", "secret");
            Assert.Equal(new[] { "Data Imported Successfully" }, Load(form));
            Assert.Equal("1", Psql("select count(*) from deductiondetail"));
        }
    }
}
