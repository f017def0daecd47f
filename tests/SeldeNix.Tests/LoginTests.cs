/*
 * Checks the import form's login rules by calling its Validation method directly and collecting
 * the message boxes it raises. It also checks that updating known payees is all-or-nothing. Before
 * each test the constructor reloads the database with two known payees at branch 1001, while the
 * user accounts come from the shared fixture.
 */
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Xunit;
using static FormDriver;

[Collection("form")]
public class LoginTests
{
    public LoginTests()
    {
        LoadDatabase(Fixture + @"
insert into deductee (slno, dedtypeid, locationaccess, name, pan, address1, city, statecode, pincode, branchcode, deducteecode) values
    (1, 1, 1, 'SITA RAM', 'ABCPS5678M', 'OLD ADDRESS', 'PUNE', 27, '411001', '1001', '01'),
    (2, 1, 1, 'GITA DEVI', 'ABCPG1111G', 'OLD ADDRESS', 'PUNE', 27, '411001', '1001', '01');");
    }

    /// <summary>
    /// Returns Validation's result and hands back, through the out parameter, every message shown
    /// meanwhile, each one answered with OK. Month and file are filled with valid values, so only
    /// the user name and password decide the outcome.
    /// </summary>
    private static bool Validate(string user, string password, out List<string> messages)
    {
        using (var form = NewForm())
        {
            Fill(form, 4, "april.zip", user, password);
            Set(form, "month", 4);
            bool valid = false;
            messages = Answering(DialogResult.OK, () => valid = (bool)Call(form, "Validation"));
            return valid;
        }
    }

    /// <summary>
    /// A wrong password and an unknown user give the same message. An existing account can still be
    /// refused for being inactive or for lacking import rights.
    /// </summary>
    [Theory]
    [InlineData("admin", "wrong", "Invalid Username/Password")]
    [InlineData("nobody", "secret", "Invalid Username/Password")]
    [InlineData("former", "secret", "User is not Active")]
    [InlineData("clerk", "secret", "User does not have specific rights to Import")]
    public void LoginRefusesWrongInactiveAndUnentitledUsers(string user, string password, string message)
    {
        List<string> messages;
        Assert.False(Validate(user, password, out messages));
        Assert.Equal(new[] { message }, messages);
    }

    [Fact]
    public void LoginLetsAnActiveSuperAdminOn()
    {
        List<string> messages;
        Assert.True(Validate("admin", "secret", out messages));
        Assert.Empty(messages);
    }

    /// <summary>
    /// Reaches the bulk importer's lookup and update methods by reflection, passing a hand-built
    /// source table whose column names and types mirror the deductee fields.
    /// </summary>
    [Fact]
    public void UpdateOfKnownPayeesRollsBackWhenARowFails()
    {
        using (var form = NewForm())
        {
            object bulkImp = Get<object>(form, "bulkImp");
            var source = new DataTable();
            foreach (string column in new[] { "DEDUCTEEID", "NAME", "PAN", "ADDRESS1", "ADDRESS2", "ADDRESS3", "ADDRESS4", "CITY", "REFERENCENO", "STATECODE", "PINCODE", "BRANCHCODE", "DEDUCTEECODE" })
                source.Columns.Add(column, column == "DEDUCTEEID" || column == "STATECODE" ? typeof(int) : typeof(string));
            source.Rows.Add(1, "SITA RAM", "ABCPS5678M", "NEW ADDRESS", "", "", "", "MUMBAI", "", 27, "400001", "1001", "02");
            // This row differs from the first only in its three-character deductee code, and the
            // test expects it to make the update fail.
            source.Rows.Add(2, "GITA DEVI", "ABCPG1111G", "NEW ADDRESS", "", "", "", "MUMBAI", "", 27, "400001", "1001", "300");
            var stored = (DataTable)bulkImp.GetType().GetMethod("GetExistingDeducteesBasedonNamePan").Invoke(bulkImp, new object[] { "1001", "SITA RAM,GITA DEVI", "ABCPS5678M,ABCPG1111G" });
            Assert.Equal(2, stored.Rows.Count);
            Assert.False((bool)bulkImp.GetType().GetMethod("UpdateExistingDeducteesF007").Invoke(bulkImp, new object[] { source, stored }));
            // Both stored rows must keep their old values, including SITA RAM's, whose new values
            // alone looked valid, so the whole update is expected to roll back together.
            Assert.Equal("OLD ADDRESS|PUNE|01\nOLD ADDRESS|PUNE|01", Psql("select address1, city, deducteecode from deductee order by deducteeid"));
        }
    }
}
