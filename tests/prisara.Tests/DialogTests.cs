using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using prisara;
using Xunit;

public class DialogTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    // Only ok_flag is needed from the main window, so its constructor is not run.
    static Form6 NewForm6()
    {
        var main = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
        GC.SuppressFinalize(main);
        main.ok_flag = new Label { Text = "OK" };
        var f = new Form6 { mainform = main };
        f.Show(); // shown as by ShowDialog, so e_num.Visible answers as it does for the user
        return f;
    }

    static void Click(Form f, string button)
    {
        var b = (Button)f.GetType().GetField(button, Any).GetValue(f);
        typeof(Button).GetMethod("OnClick", Any).Invoke(b, new object[] { EventArgs.Empty });
    }

    [Fact]
    public void Form6_PageListIsParsedIntoListBoxOnOk()
    {
        UiThread.Run(() =>
        {
            using (var f = NewForm6())
            {
                Assert.Equal("", f.mainform.ok_flag.Text);
                f.textBox1.Text = "1-3, 5";
                Click(f, "btnOK");
                Assert.Equal(new object[] { 1, 2, 3, 5 }, f.listBox1.Items.Cast<object>().ToArray());
                Assert.Equal("OK", f.mainform.ok_flag.Text);
            }
        });
    }

    [Fact]
    public void Form6_InvalidListOrRangeOrCancelLeavesOkFlagEmpty()
    {
        UiThread.Run(() =>
        {
            using (var f = NewForm6())
            {
                // The error message box is closed as soon as its modal loop runs.
                var t = new Timer { Interval = 200 };
                t.Tick += (s, e) => { foreach (Form m in Application.OpenForms.Cast<Form>().ToArray()) if (m != f) m.Close(); };
                t.Start();
                f.s_num.Value = 2; f.e_num.Value = 1; // with no list, the range 2..1 is refused too
                foreach (string bad in new[] { "1-x", "5-3", "" })
                {
                    f.textBox1.Text = bad;
                    Click(f, "btnOK");
                    Assert.Equal("", f.mainform.ok_flag.Text);
                    Assert.Empty(f.listBox1.Items);
                    Assert.NotEqual(DialogResult.OK, f.DialogResult);
                }
                t.Stop();
                Click(f, "btnCancel");
                Assert.Equal("", f.mainform.ok_flag.Text);
            }
        });
    }

    [Fact]
    public void ListViewItemComparer_SortsColumnBothWays()
    {
        var items = new[] { "b", "a", "c" }.Select(s => new ListViewItem(new[] { "x", s })).ToArray();
        Array.Sort(items, new ListViewItemComparer(1, SortOrder.Ascending));
        Assert.Equal("a b c", string.Join(" ", items.Select(i => i.SubItems[1].Text)));
        Array.Sort(items, new ListViewItemComparer(1, SortOrder.Descending));
        Assert.Equal("c b a", string.Join(" ", items.Select(i => i.SubItems[1].Text)));
    }

    [Fact]
    public void McpSetup_CommandStartsWithMonoUnderMono()
    {
        UiThread.Run(() =>
        {
            using (var f = new FormMcpSetup())
            {
                typeof(Form).GetMethod("OnLoad", Any).Invoke(f, new object[] { EventArgs.Empty });
                Assert.StartsWith("mono \"" + Application.ExecutablePath + "\" /mcp /workspace", ((TextBox)f.GetType().GetField("txtCommand", Any).GetValue(f)).Text);
            }
        });
    }
}
