/*
 * Tests the component-update dialog and its progress window by driving real WinForms controls.
 * Each test opens the dialog with a component-list argument, finds controls by name and reads or
 * sets private fields by reflection. Downloads start the dialog's background worker directly and
 * pump the message loop until the progress window disposes itself. Tests that change PATH, create
 * temp files or open a local HTTP listener undo this in finally blocks.
 */
namespace Fenvivia.Tests
{
  using System;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Drawing;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;
  using System.Reflection;
  using System.Threading;
  using System.Windows.Forms;
  using Xunit;

  public class ComponentsUpdataDlgTests
  {
    // Starts the dialog as Program.Main does and shows it, which loads the list.
    private static ComponentsUpdataDlg Open(string arg)
    {
      ComponentsUpdataDlg dlg = new ComponentsUpdataDlg(new string[] { arg });
      dlg.Show();
      return dlg;
    }

    private static T Find<T>(Form form, string name) where T : Control
    {
      // Searches nested controls too; indexing [0] throws when no control has that name, so a
      // renamed control fails the test here.
      return (T) form.Controls.Find(name, true)[0];
    }

    private static object Field(object o, string name)
    {
      // GetField returns null for an unknown or non-private name, and GetValue then throws
      // NullReferenceException.
      return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    private static void PumpUntil(Func<bool> done)
    {
      // At most 2000 rounds of 10 ms, about 20 seconds, then it returns anyway and the caller's
      // asserts decide. DoEvents lets the worker's callbacks reach the UI thread.
      for (int i = 0; i < 2000 && !done(); i++)
      {
        Application.DoEvents();
        Thread.Sleep(10);
      }
    }

    // What a click on 下載 does once the save dialog names the file; returns the progress window
    // once the download has ended or the wait has run out.
    private static DownloadProcentage Download(ComponentsUpdataDlg dlg, string url, string file)
    {
      DownloadProcentage dp = new DownloadProcentage();
      // The window goes into the dialog's private dp field before the worker starts, since the
      // test then waits on this same window.
      dlg.GetType().GetField("dp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dlg, dp);
      dp.Show();
      ((BackgroundWorker) Field(dlg, "bw")).RunWorkerAsync(new string[] { url, file });
      // The progress window being disposed is taken as the sign that the download has ended,
      // whether it succeeded or failed.
      PumpUntil(() => dp.IsDisposed);
      return dp;
    }

    [Fact]
    public void ListsEachComponentWithItsStatus()
    {
      // Rows are split by '|' and fields by ','. The fields are name, current version, newest
      // version, flag and link, and the page link follows '@'. Flag 0 shows 不需更新, flag 1 shows
      // 必要更新 and flag 3 shows 建議更新.
      using (ComponentsUpdataDlg dlg = Open("報價元件,1.0,1.0,0,http://h/a.exe|下單元件,1.0,1.2,1,http://h/b.exe|圖表元件,2.0,2.1,3,http://h/c.exe|回測元件,1.0,1.1,0,http://h/d.exe@http://h/"))
      {
        DataGridView grid = Find<DataGridView>(dlg, "dgvComponentsVersion");
        Assert.Equal(4, grid.Rows.Count);
        DataGridViewRow first = grid.Rows[0];
        Assert.Equal(new object[] { "報價元件", "1.0", "1.0", "不需更新", "下載", "http://h/a.exe" },
          new object[] { first.Cells[0].Value, first.Cells[1].Value, first.Cells[2].Value, first.Cells[3].Value, first.Cells[4].Value, first.Cells[5].Value });
        Assert.Equal("必要更新", grid.Rows[1].Cells[3].Value);
        Assert.Equal("建議更新", grid.Rows[2].Cells[3].Value);
        // A version cell is red when the versions differ, even with flag 0 (row 3: 1.0 vs 1.1).
        // Only flag 1 also makes the status cell red.
        Assert.NotEqual(Color.Red, grid.Rows[0].Cells[2].Style.ForeColor);
        Assert.Equal(Color.Red, grid.Rows[1].Cells[2].Style.ForeColor);
        Assert.Equal(Color.Red, grid.Rows[1].Cells[3].Style.ForeColor);
        Assert.Equal(Color.Red, grid.Rows[2].Cells[2].Style.ForeColor);
        Assert.NotEqual(Color.Red, grid.Rows[2].Cells[3].Style.ForeColor);
        Assert.Equal(Color.Red, grid.Rows[3].Cells[2].Style.ForeColor);
        // Only row 1 has flag 1, so the count is 1.
        Assert.StartsWith("目前有1個必要更新，", Find<Label>(dlg, "labUpdata").Text);
      }
    }

    [Fact]
    public void ShowsTheErrorOfAnArgumentWithoutPageLinkAndSkipsShortRows()
    {
      // Without '@' the page link is missing. The label shows a default IndexOutOfRangeException
      // message, the four-field row is left out and the five-field row stays.
      using (ComponentsUpdataDlg dlg = Open("報價元件,1.0,1.0,0|圖表元件,2.0,2.1,3,http://h/c.exe"))
      {
        DataGridView grid = Find<DataGridView>(dlg, "dgvComponentsVersion");
        Assert.Equal(new IndexOutOfRangeException().Message, Find<Label>(dlg, "labMessage").Text);
        Assert.Equal(1, grid.Rows.Count);
        Assert.Equal("圖表元件", grid.Rows[0].Cells[0].Value);
        Assert.Equal("", Find<Label>(dlg, "labUpdata").Text);
      }
    }

    [Fact]
    public void LeaveClosesTheDialog()
    {
      ComponentsUpdataDlg dlg = Open("報價元件,1.0,1.0,0,http://h/a.exe@http://h/");
      Find<Button>(dlg, "btnLeave").PerformClick();
      Assert.True(dlg.IsDisposed);
    }

    [Fact]
    public void PageButtonHandsThePageLinkToExplorerOrShowsWhyNot()
    {
      string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      string opened = Path.Combine(dir, "opened");
      Directory.CreateDirectory(dir);
      string explorer = Path.Combine(dir, "explorer.exe");
      // The fake explorer is a shell script that writes its first argument to the opened file, so
      // this test needs sh and chmod.
      File.WriteAllText(explorer, "#!/bin/sh\necho \"$1\" > " + opened + "\n");
      Process.Start("chmod", "+x " + explorer).WaitForExit();
      string path = Environment.GetEnvironmentVariable("PATH");
      try
      {
        using (ComponentsUpdataDlg dlg = Open("報價元件,1.0,1.0,0,http://h/a.exe@http://127.0.0.1/download"))
        {
          // PATH changes only after Open, so loading the list is unaffected; the click then starts
          // the script.
          Environment.SetEnvironmentVariable("PATH", dir);
          Find<Button>(dlg, "btnDownLoad").PerformClick();
          // Waits for the trailing newline because the file can exist before echo has finished
          // writing.
          PumpUntil(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n"));
          Assert.Equal("http://127.0.0.1/download\n", File.ReadAllText(opened));
          Assert.Equal("", Find<Label>(dlg, "labMessage").Text);

          // With the script gone the next start fails, and the error text must appear in
          // labMessage.
          File.Delete(explorer);
          Find<Button>(dlg, "btnDownLoad").PerformClick();
          Assert.NotEqual("", Find<Label>(dlg, "labMessage").Text);
        }
      }
      finally
      {
        Environment.SetEnvironmentVariable("PATH", path);
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void DownloadSavesTheServedBytesOrShowsWhyItFailed()
    {
      byte[] data = new byte[100000];
      new Random(1).NextBytes(data);
      // Port 0 lets the system pick a free port. The listener stops so HttpListener can bind that
      // port.
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      string url = "http://127.0.0.1:" + ((IPEndPoint) free.LocalEndpoint).Port + "/setup.exe";
      free.Stop();
      HttpListener server = new HttpListener();
      server.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
      server.Start();
      // Only one request is served; the second download finds the server closed.
      server.BeginGetContext(ar =>
      {
        HttpListenerResponse response = server.EndGetContext(ar).Response;
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data, 0, data.Length);
        response.Close();
      }, null);
      string file = Path.GetTempFileName();
      try
      {
        using (ComponentsUpdataDlg dlg = Open("更新元件,1.0,1.1,3," + url + "@http://h/"))
        {
          Assert.True(Download(dlg, url, file).IsDisposed);
          Assert.Equal(data, File.ReadAllBytes(file));

          // With the server gone the download fails, and the list says why.
          server.Close();
          Assert.True(Download(dlg, url, file).IsDisposed);
          Assert.NotEqual("", Find<Label>(dlg, "labMessage").Text);
        }
      }
      finally
      {
        // Closing again here shuts the listener even if an assert fails before the first Close.
        server.Close();
        File.Delete(file);
      }
    }

    [Fact]
    public void ProgressMovesOnNumbersOnlyAndSaysDoneAt100()
    {
      using (DownloadProcentage dp = new DownloadProcentage())
      {
        ProgressBar bar = Find<ProgressBar>(dp, "progressBar1");
        Label number = Find<Label>(dp, "lbPercetage");
        // "050" parses as 50. Non-numeric "abc" changes neither bar nor label, and "100" clears
        // the number and shows 下載完成.
        dp.setText("050");
        Assert.Equal(50, bar.Value);
        Assert.Equal("050", number.Text);
        dp.setText("abc");
        Assert.Equal(50, bar.Value);
        Assert.Equal("050", number.Text);
        dp.setText("100");
        Assert.Equal(100, bar.Value);
        Assert.Equal("", number.Text);
        Assert.Equal("下載完成", Find<Label>(dp, "lbMessage").Text);
      }
    }
  }
}
