namespace Fenvivia
{
  // Carries the download percentage text, e.g. "050", to DownloadProcentage.setText.
  public delegate void SetPercetage(string s);
}
