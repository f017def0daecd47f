/*
 * Drives the bulk import window end to end against a freshly loaded database. Each case builds a
 * zip of payee lines for April (month 4), fills the form, runs Load, and then checks three things:
 * the message boxes shown, the rows left in deductee, nonemployee and deductiondetail, and the
 * files left in the work folder. The cases cover new and known payees, a month-first culture, a
 * rejected line, and a month that already holds data.
 */
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static FormDriver;

/// <summary>
/// Tests in this collection run one at a time, which they need because they share one database and
/// one work folder.
/// </summary>
[Collection("form")]
public class ImportTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from the fixture plus SITA
    /// RAM as a known payee at branch 1001.
    /// </summary>
    public ImportTests()
    {
        LoadDatabase(Fixture + @"
insert into deductee (slno, dedtypeid, locationaccess, name, pan, address1, city, statecode, pincode, branchcode, deducteecode)
values (1, 1, 1, 'SITA RAM', 'ABCPS5678M', 'OLD ADDRESS', 'PUNE', 27, '411001', '1001', '01');");
    }

    [Fact]
    public void LoadImportsNewAndKnownPayees()
    {
        using (var form = NewForm())
        {
            // Line() with no arguments yields the RAVI KUMAR row that the later assertions expect.
            // The other lines override numbered fields: a new payee with code 02, SITA RAM with a
            // new address, one blank PAN and one malformed PAN.
            string zip = Zip("april", Line(), Line(1, "195", 2, "JOHN SMITH", 3, "ABCPJ4321K", 4, "02", 24, "US"), Line(2, "SITA RAM", 3, "ABCPS5678M", 5, "NEW ADDRESS"), Line(2, "MOHAN LAL", 3, ""), Line(2, "HARI DAS", 3, "ABCDE12345"));
            Fill(form, 4, zip, "admin", "secret");
            Assert.Equal(new[] { "Data Imported Successfully" }, Load(form));
            Assert.Equal("Data Imported Successfully", Get<Label>(form, "lblStatus").Text);
            // The blank PAN and the malformed PAN are both expected to be stored as PANINVALID,
            // and the known SITA RAM is matched rather than added a second time.
            Assert.Equal("HARI DAS|PANINVALID|01\nJOHN SMITH|ABCPJ4321K|02\nMOHAN LAL|PANINVALID|01\nRAVI KUMAR|ABCPK1234L|01\nSITA RAM|ABCPS5678M|01", Psql("select name, pan, deducteecode from deductee order by name"));
            Assert.Equal("NEW ADDRESS", Psql("select address1 from deductee where name = 'SITA RAM'"));
            // Expects four nonemployee rows among the payees other than SITA RAM, matching the
            // four payees this import adds.
            Assert.Equal("4", Psql("select count(*) from nonemployee n join deductee d using (deducteeid) where d.name <> 'SITA RAM'"));
            // Every line is expected in branch 1001 and month 4. The JOHN SMITH line, whose field
            // 1 was set to 195, is expected under form 3 with the 10000 in payment instead of
            // amount.
            Assert.Equal("1001|2|4|10000|0|4|HARI DAS\n1001|3|1|0|10000|4|JOHN SMITH\n1001|2|3|10000|0|4|MOHAN LAL\n1001|2|1|10000|0|4|RAVI KUMAR\n1001|2|2|10000|0|4|SITA RAM",
                Psql("select x.branchcode, x.formid, x.slno, x.amount, x.payment, x.month, d.name from deductiondetail x join deductee d using (deducteeid) order by d.name"));
            // The import leaves both the source zip and the work folder in place.
            Assert.True(File.Exists(zip));
            Assert.True(Directory.Exists(WorkFolder));
        }
    }

    [Fact]
    public void LoadImportsUnderAMonthFirstCulture()
    {
        // en-US reads dates month first, and the import must still succeed under it. The finally
        // block resets the default so that later tests run under the usual culture.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
        try
        {
            using (var form = NewForm())
            {
                Fill(form, 4, Zip("april", Line()), "admin", "secret");
                Assert.Equal(new[] { "Data Imported Successfully" }, Load(form));
                Assert.Equal("1", Psql("select count(*) from deductiondetail"));
            }
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentCulture = null;
        }
    }

    [Fact]
    public void ValidLinesAreImportedAndBadOnesSkipped()
    {
        // A line with an empty name, which the import is expected to reject.
        string bad = Line(2, "", 3, "ABCPZ9999Z");
        using (var form = NewForm())
        {
            Fill(form, 4, Zip("april", Line(), bad), "admin", "secret");
            Load(form);
            Assert.Equal("RAVI KUMAR|10000", Psql("select d.name, x.amount from deductiondetail x join deductee d using (deducteeid)"));
            // The rejected line is copied verbatim into a per-month file named after April in the
            // work folder.
            Assert.Equal(new[] { bad }, File.ReadAllLines(Path.Combine(WorkFolder, "April.txt")));
            // The skip report holds one row ending in the rejection message, and the link to that
            // report becomes visible.
            Assert.Equal(new[] { "2|3|Specify Deductee Name." }, ReportRows());
            Assert.True(Get<LinkLabel>(form, "lnkSkipped").Visible);
        }
    }

    [Fact]
    public void DataStoredForTheMonthAsksAndNoImportsNothing()
    {
        // A row already stored for April at branch 1001 makes Load warn before anything is
        // imported.
        Psql("insert into deductiondetail (branchcode, formid, deducteeid, month) values ('1001', 2, 1, 4)");
        using (var form = NewForm())
        {
            Fill(form, 4, Zip("april", Line()), "admin", "secret");
            // Answering No to the warning is expected to stop the import, so neither
            // deductiondetail nor deductee gains a row.
            Assert.Equal(new[] { "For selected month, data is found available.\nRecords in given import file will be added to existing data.\nDo ensure same data is not imported again. It will lead to duplication of records." }, Load(form, DialogResult.No));
            Assert.Equal("1", Psql("select count(*) from deductiondetail"));
            Assert.Equal("1", Psql("select count(*) from deductee"));
        }
    }
}
