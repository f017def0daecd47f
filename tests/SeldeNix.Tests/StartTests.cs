/*
 * Checks the import window's starting state and the input checks that run before any import. These
 * cover the version in the title, the financial-year and month lists, the browse handler, and the
 * refusal message for each missing input. Each test creates its own form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static FormDriver;

[Collection("form")]
public class StartTests
{
    [Fact]
    public void WindowOpensWithVersionTitleYearsAndMonths()
    {
        using (var form = NewForm())
        {
            Assert.Equal("FENNORIX Bulk Import - Version 1.0.0.0", form.Text);
            var years = Get<ComboBox>(form, "cmbFinYear");
            // The year list holds key/value pairs, and the last year is selected by default.
            Assert.Equal(new[] { "2014-15", "2015-16", "2016-17", "2017-18" }, years.Items.Cast<KeyValuePair<int, string>>().Select(item => item.Value));
            Assert.Equal("2017-18", years.Text);
            var months = Get<ComboBox>(form, "cmbMonth");
            // Thirteen entries with value 0 selected; Load refuses month 0 with "Select Month."
            Assert.Equal(13, months.Items.Count);
            Assert.Equal(0, Convert.ToInt32(months.SelectedValue));
        }
    }

    [Fact]
    public void BrowsePutsTheChosenPathInTheFileBox()
    {
        using (var form = NewForm())
        {
            var dialog = Get<OpenFileDialog>(form, "fileDialog");
            dialog.FileName = "/tmp/april.zip";
            // The FileOk handler is called directly, so no dialog is shown.
            Call(form, "fileDialog_FileOk", dialog, new CancelEventArgs());
            Assert.Equal("/tmp/april.zip", Get<TextBox>(form, "txtPath").Text);
        }
    }

    /// <summary>
    /// Each case leaves exactly one input missing, so each expects only that input's message.
    /// </summary>
    [Theory]
    [InlineData(0, "a.zip", "admin", "admin", "Select Month.")]
    [InlineData(4, "", "admin", "admin", "Select a File to Import.")]
    [InlineData(4, "a.zip", "", "admin", "Enter User Name")]
    [InlineData(4, "a.zip", "admin", "", "Enter Password")]
    public void LoadRefusesMissingInput(int month, string file, string user, string password, string message)
    {
        using (var form = NewForm())
        {
            Fill(form, month, file, user, password);
            Assert.Equal(new[] { message }, Load(form));
            // A refused load must not create the work folder.
            Assert.False(System.IO.Directory.Exists(WorkFolder));
        }
    }
}
