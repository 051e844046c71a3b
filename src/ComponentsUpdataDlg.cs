/*
 * Shows a grid of component versions parsed from the first command-line argument and lets the user
 * download each component's installer in the background. The constructor splits the argument into
 * version lines and a page link, and the Load handler calls Excute to fill the grid and set the
 * warning text. Clicking a row's button asks for a save path, opens a new DownloadProcentage
 * window and starts the BackgroundWorker, whose DoWork hooks that window's setText into the st
 * delegate and streams the file. downloadAbort and closeAfterDownload are shared between the UI
 * thread and the worker; RunWorkerCompleted unhooks st, closes the progress window and may exit
 * the application.
 */
namespace Fenvivia
{
  using Fenvivia.Properties;
  using Microsoft.Win32;
  using System;
  using System.ComponentModel;
  using System.Drawing;
  using System.Drawing.Drawing2D;
  using System.IO;
  using System.Net;
  using System.Windows.Forms;
  using System.Diagnostics;

  public class ComponentsUpdataDlg : Form
  {
    /// <summary>
    /// Parts of args[0] split on '@': element 0 holds the version lines, element 1 the page link.
    /// </summary>
    private string[] arg;
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Version lines split on '|'; each is a comma-separated record of name, local version, server
    /// version, status code and download URL.
    /// </summary>
    private string[] strVer;
    private DataGridView dgvComponentsVersion;
    private Button btnDownLoad;
    private Button btnLeave;
    private Label labMessage;
    private DataGridViewTextBoxColumn ComponentName;
    private DataGridViewTextBoxColumn LocalComponetVersion;
    private DataGridViewTextBoxColumn ServerCurrentVersion;
    private DataGridViewTextBoxColumn UpdataStatus;
    private DataGridViewButtonColumn UpdataLink;
    private DataGridViewTextBoxColumn LinkUrl;
    private Label labUpdata;
    /// <summary>
    /// Target of btnDownLoad; stays empty if args[0] has no '@'.
    /// </summary>
    private string pagelink = "";
    private BackgroundWorker bw = new BackgroundWorker();
    private DownloadProcentage dp;
    private SaveFileDialog saveFileDialog1;
    /// <summary>
    /// Progress callback that downloadfile invokes on the UI thread; it is set in bw_DoWork and
    /// removed on completion or when the progress window closes.
    /// </summary>
    private SetPercetage st;
    /// <summary>
    /// Set when the clicked component's name contains a given marker; makes RunWorkerCompleted exit
    /// the application after a download without error.
    /// </summary>
    private bool closeAfterDownload;
    /// <summary>
    /// Set when the progress window closes mid-download; downloadfile checks it after each chunk to
    /// stop reading, and it is reset to false after each download.
    /// </summary>
    private bool downloadAbort;

    public ComponentsUpdataDlg(string[] args)
    {
      this.dp = new DownloadProcentage();
      this.bw.DoWork += new DoWorkEventHandler(this.bw_DoWork);
      this.bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bw_RunWorkerCompleted);
      this.InitializeComponent();
      try
      {
        // Expected shape is 'line|line|...@link'. A missing argument or a missing '@' throws here
        // and only the message is shown, leaving strVer null or pagelink empty; Excute then
        // catches the resulting error the same way.
        this.arg = args[0].Split(new char[] { '@' });
        this.strVer = this.arg[0].Split(new char[] { '|' });
        this.pagelink = this.arg[1];
      }
      catch (Exception exception)
      {
        this.labMessage.Text = exception.Message;
      }
    }

    private void dp_FormClosing(object sender, FormClosingEventArgs e)
    {
      // Only a close while the worker is busy counts as an abort; the callback is removed first so
      // no more progress is sent to the closing window.
      if (this.bw.IsBusy)
      {
        this.st = (SetPercetage) Delegate.Remove(this.st, new SetPercetage(this.dp.setText));
        this.downloadAbort = true;
        MessageBox.Show("Nova Multicharts","下載中斷");
      }
    }

    /// <summary>
    /// Runs on the UI thread once the worker ends, whether the file finished, was aborted or failed;
    /// a failure shows its message in labMessage and keeps the dialog open.
    /// </summary>
    private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // Removing a delegate for the same method on the same dp instance unhooks the one added in
      // bw_DoWork.
      this.st = (SetPercetage) Delegate.Remove(this.st, new SetPercetage(this.dp.setText));
      this.dp.Close();
      if (e.Error != null)
      {
        this.labMessage.Text = e.Error.Message;
        // A failed download cancels the pending exit so the error message stays visible.
        this.closeAfterDownload = false;
      }
      else if (this.closeAfterDownload)
      {
        Application.Exit();
      }
      this.downloadAbort = false;
    }

    private void bw_DoWork(object sender, DoWorkEventArgs e)
    {
      // Hooks the dp that the cell-click handler created just before starting the worker.
      this.dp.FormClosing += new FormClosingEventHandler(this.dp_FormClosing);
      this.st = (SetPercetage) Delegate.Combine(this.st, new SetPercetage(this.dp.setText));
      this.downloadfile((string[]) e.Argument);
    }

    /// <summary>
    /// Fills the grid from strVer and sets the warning label. Lines with fewer than five fields are
    /// skipped, and a status outside 0-3 leaves the status text empty. Any exception stops the loop
    /// and shows its message.
    /// </summary>
    public void Excute()
    {
      try
      {
        int highestSeverity = 0;
        int necessaryUpdates = 0;
        string[] fields;
        foreach (string line in this.strVer)
        {
          DataGridViewRow row = new DataGridViewRow();
          fields = line.Split(new char[] { ',' });
          string statusText = "";
          int status = 0;
          if (fields.Length > 4)
          {
            // status stays 0 when field 3 is not a number.
            int.TryParse(fields[3], out status);
            switch (fields[3])
            {
              case "0":
                statusText = "不需更新";
                break;

              case "1":
                statusText = "必要更新";
                necessaryUpdates++;
                break;

              case "2":
                statusText = "必要更新";
                necessaryUpdates++;
                break;

              case "3":
                statusText = "建議更新";
                break;
            }

            // Cell order follows the column order: name, local version, server version, status,
            // button text, URL.
            row.CreateCells(this.dgvComponentsVersion, new object[] { fields[0], fields[1], fields[2], statusText, "下載", fields[4] });
            // Severity: status 3 gives 1, 0 gives 0, anything else gives 2. highestSeverity keeps the
            // highest, e.g. statuses 0,3,1 give highestSeverity 2 and necessaryUpdates 1.
            int severity = (status == 3) ? 1 : ((status == 0) ? 0 : 2);
            if (severity > highestSeverity)
            {
              highestSeverity = severity;
            }
            switch (severity)
            {
              case 0:
                // With status 0 the server version is coloured only when it differs from the local
                // one as text, e.g. '1.2' and '1.20'.
                if (fields[1].CompareTo(fields[2]) != 0)
                {
                  row.Cells[2].Style.ForeColor = Color.Red;
                }
                break;

              case 1:
                row.Cells[2].Style.ForeColor = Color.Red;
                break;

              case 2:
                row.Cells[2].Style.ForeColor = Color.Red;
                row.Cells[3].Style.ForeColor = Color.Red;
                break;
            }
            row.ReadOnly = true;
            this.dgvComponentsVersion.Rows.Add(row);
          }
        }
        // Any non-zero status other than 3 triggers the warning, but necessaryUpdates counts only
        // codes 1 and 2.
        if (highestSeverity == 2)
        {
          this.labUpdata.Text = string.Format("目前有{0}個必要更新，請更新元件後重新登入NovaMultiCharts", necessaryUpdates);
        }
      }
      catch (Exception exception)
      {
        this.labMessage.Text = exception.Message;
      }
    }

    private void dgvComponentsVersion_CellClick(object sender, DataGridViewCellEventArgs e)
    {
      if (e.RowIndex >= 0)
      {
        // Only the button column starts a download; header clicks (row -1) and other cells are
        // ignored.
        if (e.ColumnIndex == this.UpdataLink.Index)
        {
          // Turned off so that the save dialog and the progress window can come in front of this
          // always-on-top form.
          this.TopMost = false;
          DataGridViewRow row = this.dgvComponentsVersion.Rows[e.RowIndex];
          string url = row.Cells["Linkurl"].Value.ToString();
          if (this.bw.IsBusy)
          {
            MessageBox.Show("其他下載進行中");
          }
          else
          {
            // Suggests the last URL segment as the file name, e.g. '.../a/setup.exe' gives
            // 'setup.exe'.
            this.saveFileDialog1.FileName = url.Split(new char[] { '/' })[url.Split(new char[] { '/' }).Length - 1];
            this.saveFileDialog1.AddExtension = true;
            this.saveFileDialog1.Filter = "執行檔(*.exe)|*.exe|所有檔(*.*)|*.*";
            DialogResult result = this.saveFileDialog1.ShowDialog();
            if (result != DialogResult.Cancel)
            {
              // A new progress window for each download, since the previous one is closed when its
              // download ends.
              this.dp = new DownloadProcentage();
              this.dp.setComponentName(row.Cells["ComponentName"].Value.ToString());
              this.dp.Show();
              // The worker receives {url, path}; downloadfile reads them in that order.
              this.bw.RunWorkerAsync(new string[] { url, this.saveFileDialog1.FileName });
              if (row.Cells["ComponentName"].Value.ToString().Contains("下單元件"))
              {
                  this.closeAfterDownload = true;
              }
              // Every process with this name is killed right after the download starts, whether or
              // not it later finishes.
              Process[] processes = Process.GetProcessesByName("Nova MultiCharts");
              foreach (Process p in processes)
              {
                  p.Kill();
              }
            }
          }
        }
      }
    }

    private void btnDownLoad_Click(object sender, EventArgs e)
    {
      try
      {
        Process process = new Process();
        process.StartInfo.FileName = "explorer.exe";
        // The page link is opened through explorer.exe.
        process.StartInfo.Arguments = this.pagelink;
        process.Start();
      }
      catch (Exception exception)
      {
        this.labMessage.Text = exception.Message;
      }
    }

    private void btnLeave_Click(object sender, EventArgs e)
    {
      base.Close();
    }

    private void ComponentsUpdataDlg_Load(object sender, EventArgs e)
    {
      this.Excute();
    }

    /// <summary>
    /// Runs on the worker thread: streams the response into the file in 8192-byte chunks and, after
    /// each read, sends a three-digit percentage to st, e.g. 4096 of 8192 bytes gives '050'. The
    /// loop ends on a zero-byte read or when downloadAbort is set; a network or file error reaches
    /// RunWorkerCompleted as e.Error.
    /// </summary>
    public void downloadfile(string[] urlAndFile)
    {
      HttpWebRequest request = (HttpWebRequest) WebRequest.Create(urlAndFile[0]);
      // The response and the file are closed also when reading or writing throws.
      using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
      {
        long contentLength = response.ContentLength;
        Stream responseStream = response.GetResponseStream();
        byte[] buffer = new byte[0x2000];
        using (FileStream stream = new FileStream(urlAndFile[1], FileMode.Create, FileAccess.Write))
        {
          int count = 0;
          long received = 0L;

          string percentText = "";
          do
          {
            count = responseStream.Read(buffer, 0, buffer.Length);
            received += count;
            if (count > 0)
            {
              stream.Write(buffer, 0, count);
            }
            percentText = string.Format("{0:000}", (float) received / contentLength * 100f);
            SetPercetage handler = this.st;
            if (handler != null)
            {
              // Invoke blocks until the UI thread has updated the progress window.
              this.Invoke(handler, new object[] {percentText});
            }
          }
          while((count > 0) && (downloadAbort == false) );
        }
        // On abort, the part already written stays in the file at the chosen path.
        if(this.downloadAbort)
        {
          request.Abort();
        }
      }
      this.downloadAbort = false;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (this.components != null))
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ComponentsUpdataDlg));
      System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
      this.dgvComponentsVersion = new System.Windows.Forms.DataGridView();
      this.ComponentName = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.LocalComponetVersion = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.ServerCurrentVersion = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.UpdataStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.UpdataLink = new System.Windows.Forms.DataGridViewButtonColumn();
      this.LinkUrl = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.btnDownLoad = new System.Windows.Forms.Button();
      this.btnLeave = new System.Windows.Forms.Button();
      this.labMessage = new System.Windows.Forms.Label();
      this.labUpdata = new System.Windows.Forms.Label();
      this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
      ((System.ComponentModel.ISupportInitialize)(this.dgvComponentsVersion)).BeginInit();
      this.SuspendLayout();
      // 
      // dgvComponentsVersion
      // 
      this.dgvComponentsVersion.AccessibleDescription = null;
      this.dgvComponentsVersion.AccessibleName = null;
      this.dgvComponentsVersion.AllowDrop = true;
      this.dgvComponentsVersion.AllowUserToAddRows = false;
      this.dgvComponentsVersion.AllowUserToDeleteRows = false;
      resources.ApplyResources(this.dgvComponentsVersion, "dgvComponentsVersion");
      this.dgvComponentsVersion.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.ColumnHeader;
      this.dgvComponentsVersion.BackgroundImage = null;
      this.dgvComponentsVersion.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.dgvComponentsVersion.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.dgvComponentsVersion.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ComponentName,
            this.LocalComponetVersion,
            this.ServerCurrentVersion,
            this.UpdataStatus,
            this.UpdataLink,
            this.LinkUrl});
      this.dgvComponentsVersion.Font = null;
      this.dgvComponentsVersion.Name = "dgvComponentsVersion";
      dataGridViewCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
      dataGridViewCellStyle.BackColor = System.Drawing.SystemColors.Control;
      dataGridViewCellStyle.Font = new System.Drawing.Font("新細明體", 10F);
      dataGridViewCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
      dataGridViewCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
      dataGridViewCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
      dataGridViewCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
      this.dgvComponentsVersion.RowHeadersDefaultCellStyle = dataGridViewCellStyle;
      this.dgvComponentsVersion.RowTemplate.Height = 32;
      this.dgvComponentsVersion.RowTemplate.ReadOnly = true;
      this.dgvComponentsVersion.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvComponentsVersion_CellClick);
      // 
      // ComponentName
      // 
      this.ComponentName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
      resources.ApplyResources(this.ComponentName, "ComponentName");
      this.ComponentName.Name = "ComponentName";
      // 
      // LocalComponetVersion
      // 
      this.LocalComponetVersion.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
      resources.ApplyResources(this.LocalComponetVersion, "LocalComponetVersion");
      this.LocalComponetVersion.Name = "LocalComponetVersion";
      // 
      // ServerCurrentVersion
      // 
      this.ServerCurrentVersion.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
      resources.ApplyResources(this.ServerCurrentVersion, "ServerCurrentVersion");
      this.ServerCurrentVersion.Name = "ServerCurrentVersion";
      // 
      // UpdataStatus
      // 
      this.UpdataStatus.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
      resources.ApplyResources(this.UpdataStatus, "UpdataStatus");
      this.UpdataStatus.Name = "UpdataStatus";
      // 
      // UpdataLink
      // 
      this.UpdataLink.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
      resources.ApplyResources(this.UpdataLink, "UpdataLink");
      this.UpdataLink.Name = "UpdataLink";
      this.UpdataLink.ReadOnly = true;
      this.UpdataLink.Resizable = System.Windows.Forms.DataGridViewTriState.False;
      // 
      // LinkUrl
      // 
      resources.ApplyResources(this.LinkUrl, "LinkUrl");
      this.LinkUrl.Name = "LinkUrl";
      // 
      // btnDownLoad
      // 
      this.btnDownLoad.AccessibleDescription = null;
      this.btnDownLoad.AccessibleName = null;
      resources.ApplyResources(this.btnDownLoad, "btnDownLoad");
      this.btnDownLoad.BackgroundImage = null;
      this.btnDownLoad.Font = null;
      this.btnDownLoad.Name = "btnDownLoad";
      this.btnDownLoad.UseVisualStyleBackColor = true;
      this.btnDownLoad.Click += new System.EventHandler(this.btnDownLoad_Click);
      // 
      // btnLeave
      // 
      this.btnLeave.AccessibleDescription = null;
      this.btnLeave.AccessibleName = null;
      resources.ApplyResources(this.btnLeave, "btnLeave");
      this.btnLeave.BackgroundImage = null;
      this.btnLeave.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btnLeave.Font = null;
      this.btnLeave.Name = "btnLeave";
      this.btnLeave.UseVisualStyleBackColor = true;
      this.btnLeave.Click += new System.EventHandler(this.btnLeave_Click);
      // 
      // labMessage
      // 
      this.labMessage.AccessibleDescription = null;
      this.labMessage.AccessibleName = null;
      resources.ApplyResources(this.labMessage, "labMessage");
      this.labMessage.ForeColor = System.Drawing.Color.Red;
      this.labMessage.Name = "labMessage";
      // 
      // labUpdata
      // 
      this.labUpdata.AccessibleDescription = null;
      this.labUpdata.AccessibleName = null;
      resources.ApplyResources(this.labUpdata, "labUpdata");
      this.labUpdata.ForeColor = System.Drawing.Color.Red;
      this.labUpdata.Name = "labUpdata";
      // 
      // saveFileDialog1
      // 
      resources.ApplyResources(this.saveFileDialog1, "saveFileDialog1");
      // 
      // ComponentsUpdataDlg
      // 
      this.AccessibleDescription = null;
      this.AccessibleName = null;
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackgroundImage = null;
      this.CancelButton = this.btnLeave;
      this.Controls.Add(this.labUpdata);
      this.Controls.Add(this.labMessage);
      this.Controls.Add(this.btnLeave);
      this.Controls.Add(this.btnDownLoad);
      this.Controls.Add(this.dgvComponentsVersion);
      this.Font = null;
      this.Name = "ComponentsUpdataDlg";
      this.ShowInTaskbar = false;
      this.TopMost = true;
      this.Load += new System.EventHandler(this.ComponentsUpdataDlg_Load);
      ((System.ComponentModel.ISupportInitialize)(this.dgvComponentsVersion)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
  }
}
