namespace Zalnovel.Model
{
  /// <summary>
  /// The platform that the code is written for. Separator is what the &lt;W: separator&gt; lambda
  /// loads.
  /// </summary>
  public class TargetPlatform
  {
    public string Separator { get; set; }
  }
}
