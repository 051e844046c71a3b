/*
 * Small progress window: setComponentName labels it, and setText takes a percentage string from
 * the download loop, moves the bar and shows a finished message at 100.
 */
namespace Fenvivia
{
  using System.ComponentModel;
  using System.Drawing;
  using System.Windows.Forms;

  public class DownloadProcentage : Form
  {
    private int percernt;
    private System.ComponentModel.IContainer components;
    private Label lbPercetage;
    private ProgressBar progressBar1;
    private Label lbMessage;
    private Label lbComponentName;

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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadProcentage));
      this.lbPercetage = new System.Windows.Forms.Label();
      this.progressBar1 = new System.Windows.Forms.ProgressBar();
      this.lbMessage = new System.Windows.Forms.Label();
      this.lbComponentName = new System.Windows.Forms.Label();
      this.SuspendLayout();
      this.lbPercetage.AutoSize = true;
      this.lbPercetage.Font = new System.Drawing.Font("新細明體", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (136)));
      this.lbPercetage.Location = new System.Drawing.Point(108, 38);
      this.lbPercetage.Name = "lbPercetage";
      this.lbPercetage.Size = new System.Drawing.Size(40, 21);
      this.lbPercetage.TabIndex = 0;
      this.lbPercetage.Text = "000";
      this.progressBar1.Location = new System.Drawing.Point(25, 69);
      this.progressBar1.Name = "progressBar1";
      this.progressBar1.Size = new System.Drawing.Size(224, 23);
      this.progressBar1.TabIndex = 1;
      this.lbMessage.AutoSize = true;
      this.lbMessage.Font = new System.Drawing.Font("新細明體", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (136)));
      this.lbMessage.Location = new System.Drawing.Point(25, 40);
      this.lbMessage.Name = "lbMessage";
      this.lbMessage.Size = new System.Drawing.Size(149, 16);
      this.lbMessage.TabIndex = 2;
      this.lbMessage.Text = "下載進度：            %";
      this.lbComponentName.AutoSize = true;
      this.lbComponentName.Font = new System.Drawing.Font("新細明體", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (136)));
      this.lbComponentName.Location = new System.Drawing.Point(25, 15);
      this.lbComponentName.Name = "lbComponentName";
      this.lbComponentName.Size = new System.Drawing.Size(88, 16);
      this.lbComponentName.TabIndex = 3;
      this.lbComponentName.Text = "元件名稱：";
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(279, 104);
      this.Controls.Add(this.lbComponentName);
      this.Controls.Add(this.progressBar1);
      this.Controls.Add(this.lbPercetage);
      this.Controls.Add(this.lbMessage);
      this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
      this.Name = "DownloadProcentage";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "NovaMutitcharts";
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    public DownloadProcentage()
    {
      this.InitializeComponent();
    }
    public void setText(string s)
    {
      // Text that does not parse as an integer is ignored; '050' parses to 50. At 100 the number
      // is cleared and the message label is replaced.
      if (int.TryParse(s, out this.percernt))
      {
        lbPercetage.Text = s;
        progressBar1.Value = this.percernt;

        if(this.percernt == 100)
        {
          lbPercetage.Text = "";
          lbMessage.Text = "下載完成";
        }
      }
    }

    public void setComponentName(string s)
    {
      lbComponentName.Text = "元件名稱：" + s;
    }

    public void DownloadProcentage_Closed()
    {
      this.Dispose();
    }
  }
}
