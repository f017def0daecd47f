using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using ImportForm = SeldeNix.SeldeNix;

/// <summary>
/// Drives the form as Program.Main makes it: through its controls, handlers and methods, with
/// reflection for the private ones, against PostgreSQL behind the SQL Server stand-in.
/// </summary>
internal static class FormDriver
{
    public static readonly string Repo = FindRepo();

    /// <summary>The program's common root, two folders above the running program, as the form computes it.</summary>
    public static readonly string ProgramRoot = Directory.GetParent(Directory.GetParent(Application.StartupPath).FullName).FullName;

    public static readonly string WorkFolder = Path.Combine(ProgramRoot, "UserFiles", "2017-18", "1", "CBIImport");

    static FormDriver()
    {
        // The program finds its style sheet two folders above the running program; under the
        // test host that is not src/, so the style sheet is put where the program looks.
        Directory.CreateDirectory(Path.Combine(ProgramRoot, "Customization"));
        File.Copy(Path.Combine(Repo, "src", "Customization", "F011_1_ErrorList.xsl"), Path.Combine(ProgramRoot, "Customization", "F011_1_ErrorList.xsl"), true);
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "SeldeNix.csproj")))
            dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>Runs SQL on the database behind the stand-in and gives psql's unaligned output.</summary>
    public static string Psql(string sql)
    {
        var info = new ProcessStartInfo("psql", "-h 127.0.0.1 -U postgres -d seldenix -v ON_ERROR_STOP=1 -q -tA -F \"|\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.EnvironmentVariables["PGPASSWORD"] = "postgres";
        using (var psql = Process.Start(info))
        {
            psql.StandardInput.Write(sql);
            psql.StandardInput.Close();
            string output = psql.StandardOutput.ReadToEnd();
            string error = psql.StandardError.ReadToEnd();
            psql.WaitForExit();
            if (psql.ExitCode != 0)
                throw new InvalidOperationException(error);
            return output.Trim();
        }
    }

    /// <summary>Loads db/schema.sql and the test's own fixture.</summary>
    public static void LoadDatabase(string fixture)
    {
        Psql(File.ReadAllText(Path.Combine(Repo, "db", "schema.sql")) + "\n" + fixture);
    }

    public static T Get<T>(object target, string name)
    {
        return (T)FieldOf(name).GetValue(target);
    }

    public static void Set(object target, string name, object value)
    {
        FieldOf(name).SetValue(target, value);
    }

    private static FieldInfo FieldOf(string name)
    {
        return typeof(ImportForm).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
    }

    public static object Call(object target, string name, params object[] args)
    {
        try
        {
            return typeof(ImportForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException;
        }
    }

    public static ImportForm NewForm()
    {
        if (Directory.Exists(WorkFolder))
            Directory.Delete(WorkFolder, true);
        var form = new ImportForm();
        form.Show();
        return form;
    }

    /// <summary>Fills the form's fields as a user would; month 4 is April.</summary>
    public static void Fill(ImportForm form, int month, string file, string user, string password)
    {
        Get<ComboBox>(form, "cmbMonth").SelectedValue = month;
        Get<TextBox>(form, "txtPath").Text = file;
        Get<TextBox>(form, "txtUserName").Text = user;
        Get<TextBox>(form, "txtPassword").Text = password;
    }

    /// <summary>
    /// Presses Load and waits for the work to end, answering every message box with the given
    /// answer; gives the messages shown, in order.
    /// </summary>
    public static List<string> Load(ImportForm form, DialogResult answer = DialogResult.OK)
    {
        var worker = Get<BackgroundWorker>(form, "backgroundWorker1");
        return Answering(answer, () =>
        {
            Call(form, "btnLoad_Click", form, EventArgs.Empty);
            var until = DateTime.Now.AddMinutes(2);
            while (worker.IsBusy && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents();
        });
    }

    /// <summary>Runs the action while another thread records and closes every message box it shows.</summary>
    public static List<string> Answering(DialogResult answer, Action action)
    {
        var messages = new List<string>();
        bool done = false;
        var closer = new Thread(() =>
        {
            while (!done)
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
                {
                    var text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (text == null || !box.Visible)
                        continue;
                    try
                    {
                        box.Invoke((MethodInvoker)delegate
                        {
                            if (box.Visible)
                            {
                                lock (messages) messages.Add((string)text.GetValue(box));
                                box.DialogResult = answer;
                            }
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
                Thread.Sleep(50);
            }
        });
        closer.Start();
        try
        {
            action();
        }
        finally
        {
            done = true;
            closer.Join();
        }
        return messages;
    }

    /// <summary>A branch with deductors for the four quarters, and users of each kind (password "secret").</summary>
    public const string Fixture = @"
insert into companybranch (branchid, branchname, branchcode) values (1, 'MAIN', '1001'), (2, 'NEW', '2002');
insert into deductor (branchcode, quarter) values ('1001', 1), ('1001', 2), ('1001', 3), ('1001', 4);
insert into users (userid, username, password, issuperadmin, isactive, branchid) values
    (1, 'admin', 'c2VjcmV0', true, true, 1), (2, 'clerk', 'c2VjcmV0', false, true, 1), (3, 'former', 'c2VjcmV0', true, false, 1);
";

    private static readonly string[] GoodLine =
    {
        "1001", "194A", "RAVI KUMAR", "ABCPK1234L", "01", "12 MG ROAD", "", "", "", "PUNE", "27", "411001", "1000000",
        "20170410", "N", "10", "100000", "", "", "", "", "20170410", "", "", "", "", ""
    };

    /// <summary>A line of the upload file for April 2017 that passes every check, with the given fields changed.</summary>
    public static string Line(params object[] changes)
    {
        var fields = (string[])GoodLine.Clone();
        for (int i = 0; i < changes.Length; i += 2)
            fields[(int)changes[i]] = (string)changes[i + 1];
        return string.Join("^", fields);
    }

    /// <summary>The rows of the error report as "row|column|description".</summary>
    public static string[] ReportRows()
    {
        return System.Xml.Linq.XDocument.Load(Path.Combine(WorkFolder, "Errors.html")).Descendants("tr").Skip(1)
            .Select(tr => string.Join("|", tr.Elements("td").Select(td => td.Value.Trim()))).ToArray();
    }

    /// <summary>Writes a zip holding one entry per name with the given lines.</summary>
    public static string Zip(string name, params string[] lines)
    {
        return Zip(new[] { name }, lines);
    }

    public static string Zip(string[] names, params string[] lines)
    {
        string path = Path.Combine(Path.GetTempPath(), "seldenix-" + Guid.NewGuid().ToString("N") + ".zip");
        using (var zip = new ZipFile())
        {
            foreach (string name in names)
                zip.AddEntry(name, string.Join("\r\n", lines));
            zip.Save(path);
        }
        return path;
    }
}
