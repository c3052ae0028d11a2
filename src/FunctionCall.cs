using System.Collections.Generic;

namespace Zalnovel.Tools.HCL
{
  /// <summary>
  /// A lambda "&lt;Function: a, b&gt;" split into its name and its arguments.
  /// </summary>
  public class FunctionCall
  {
    public string Function { get; set; }
    public List<string> Arguments { get; set; } = new List<string>();
  }
}
