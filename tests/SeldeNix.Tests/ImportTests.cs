using System.IO;
using System.Windows.Forms;
using Xunit;
using static FormDriver;

[Collection("form")]
public class ImportTests
{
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
            string zip = Zip("april", Line(), Line(1, "195", 2, "JOHN SMITH", 3, "ABCPJ4321K", 4, "02", 24, "US"), Line(2, "SITA RAM", 3, "ABCPS5678M", 5, "NEW ADDRESS"));
            Fill(form, 4, zip, "admin", "secret");
            Assert.Equal(new[] { "Data Imported Successfully" }, Load(form));
            Assert.Equal("Data Imported Successfully", Get<Label>(form, "lblStatus").Text);
            Assert.Equal("JOHN SMITH|02\nRAVI KUMAR|01\nSITA RAM|01", Psql("select name, deducteecode from deductee order by name"));
            Assert.Equal("NEW ADDRESS", Psql("select address1 from deductee where name = 'SITA RAM'"));
            Assert.Equal("2", Psql("select count(*) from nonemployee n join deductee d using (deducteeid) where d.name <> 'SITA RAM'"));
            Assert.Equal("1001|3|0|10000|4|JOHN SMITH\n1001|2|10000|0|4|RAVI KUMAR\n1001|2|10000|0|4|SITA RAM",
                Psql("select x.branchcode, x.formid, x.amount, x.payment, x.month, d.name from deductiondetail x join deductee d using (deducteeid) order by d.name"));
            Assert.True(File.Exists(zip));
        }
    }
}
