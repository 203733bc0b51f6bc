namespace com.daldator.eqall.windows.ViewModel
{
  /// <summary>
  /// The About section.
  /// </summary>
  public class AboutViewModel
  {
  }
}
