namespace Fenvivia
{
  using System;
  using System.Windows.Forms;

  internal static class Program
  {
    // args[0] is the component list that the parent program hands in.
    [STAThread]
    private static void Main(string[] args)
    {
      Application.Run(new ComponentsUpdataDlg(args));
    }
  }
}
