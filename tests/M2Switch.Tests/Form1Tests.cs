using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace M2Switch.Tests
{
  // The tests make their own titled forms as the desktop that Form1 lists, on the X display and
  // window manager that .ci/run starts, and drive Form1 as a user does. Being one class, they run
  // one at a time, so that no test's windows take another's activation.
  public class Form1Tests : IDisposable
  {
    static Form Open(string title, Action<Form> setUp = null)
    {
      var form = new Form { Text = title };
      setUp?.Invoke(form);
      form.Show();
      return form;
    }

    // Runs the message loop until done() holds or five seconds have passed.
    static bool Pump(Func<bool> done)
    {
      for (var end = DateTime.Now.AddSeconds(5); !done() && DateTime.Now < end; Thread.Sleep(20))
      {
        Application.DoEvents();
      }
      return done();
    }

    // Opens Form1 once the window manager has taken the desktop's last window, so that Load lists them all.
    static Form1 Switcher(Form last)
    {
      Pump(() => Form.ActiveForm == last);
      var form1 = new Form1();
      form1.Show();
      // openbox gives no focus to a new window of a program that has another focused, so it is asked for.
      form1.Activate();
      Pump(() => Form.ActiveForm == form1);
      return form1;
    }

    static ListBox List(Form1 form1)
    {
      return (ListBox)form1.Controls["lstProcesses"];
    }

    // A click on a row, or Enter, as the list raises it.
    static void Choose(ListBox list, string title, string raise, EventArgs e)
    {
      list.SelectedIndex = list.Items.IndexOf(title);
      typeof(Control).GetMethod(raise, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { e });
    }

    public void Dispose()
    {
      foreach (var form in Application.OpenForms.Cast<Form>().ToList())
      {
        form.Dispose();
      }
    }

    [Fact]
    public void ListsTitledWindowsAndLeavesOutToolOwnedAndUntitledOnes()
    {
      var owner = Open("Owner");
      Open("Tool window", f => f.FormBorderStyle = FormBorderStyle.FixedToolWindow);
      Open("Owned window", f => f.Owner = owner);
      Open("");
      var form1 = Switcher(Open("Plain window"));

      var rows = List(form1).Items.Cast<string>().ToList();
      Assert.Contains("Owner", rows);
      Assert.Contains("Plain window", rows);
      Assert.DoesNotContain("Tool window", rows);
      Assert.DoesNotContain("Owned window", rows);
      Assert.DoesNotContain("", rows);
      Assert.Equal(rows.Count, form1.oHWNDs.Count);
      Assert.Equal(rows.Count, form1.oIcons.Count);
    }

    [Fact]
    public void ButtonsScrollTheListARowAtATime()
    {
      Form last = null;
      for (var i = 0; i < 8; i++)
      {
        last = Open("Window " + i);
      }
      var form1 = Switcher(last);
      var list = List(form1);
      var up = (Button)form1.Controls["btnUp"];
      var down = (Button)form1.Controls["btnDown"];

      up.PerformClick();
      Assert.Equal(0, list.TopIndex);
      down.PerformClick();
      Assert.Equal(1, list.TopIndex);
      up.PerformClick();
      Assert.Equal(0, list.TopIndex);
    }

    [Theory]
    [InlineData(FormWindowState.Normal, "OnClick")]
    [InlineData(FormWindowState.Minimized, "OnKeyUp")]
    public void ChoosingARowActivatesThatWindowRestoringAMinimizedOne(FormWindowState state, string raise)
    {
      // The target stands for another program's window, which Form1's Application.Exit does not close.
      var target = Open("Target", f => f.FormClosing += (s, e) => e.Cancel = true);
      target.WindowState = state;
      Pump(() => target.WindowState == state);
      var activated = false;
      var stateWhenActivated = state;
      target.Activated += (s, e) => { activated = true; stateWhenActivated = target.WindowState; };
      var form1 = Switcher(Open("Other"));

      Choose(List(form1), "Target", raise, raise == "OnClick" ? EventArgs.Empty : new KeyEventArgs(Keys.Enter));
      Assert.True(Pump(() => activated));
      Assert.Equal(FormWindowState.Normal, stateWhenActivated);
    }

    [Fact]
    public void ClickWithNoRowSelectedChangesNothing()
    {
      var form1 = Switcher(Open("Other"));

      Choose(List(form1), "No such row", "OnClick", EventArgs.Empty);
      Assert.False(Pump(() => Form.ActiveForm != form1));
    }

    [Fact]
    public void LosingActivationEndsTheMessageLoop()
    {
      var deactivated = false;
      var timedOut = false;
      // A thread of its own, so that no other test's Application.Exit is still pending in its message queue.
      var thread = new Thread(() =>
      {
        var other = Open("Other");
        Pump(() => Form.ActiveForm == other);
        var form1 = new Form1();
        form1.Activated += (s, e) => Choose(List(form1), "Other", "OnClick", EventArgs.Empty);
        form1.Deactivate += (s, e) => deactivated = true;
        var timer = new System.Windows.Forms.Timer { Interval = 10000, Enabled = true };
        timer.Tick += (s, e) => { timedOut = true; form1.Close(); };

        Application.Run(form1);
        timer.Dispose();
      });
      thread.Start();
      thread.Join();
      Assert.True(deactivated);
      Assert.False(timedOut);
    }
  }
}
