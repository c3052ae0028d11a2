using Zalnovel.Core;

namespace Zalnovel.Tools.HCL
{
  /// <summary>
  /// Helpers that tell the kinds of values apart and split lambdas.
  /// </summary>
  internal static class H
  {
    /// <summary>
    /// A named register is "#" followed by a letter or "_", for example "#Amount". "#" followed by
    /// digits is a raw register, such as Self "#25", and is not one.
    /// </summary>
    public static bool IsRegister(string v)
    {
      return v.Length > 1 && v[0] == '#' && (char.IsLetter(v[1]) || v[1] == '_');
    }

    /// <summary>
    /// The section words of a handler, which are not conditions or fields.
    /// </summary>
    public static bool IsKeyword(string key)
    {
      return key == "Store" || key == "Set" || key == "Send" || key == "Raise" || key == "Verify" ||
        key == "SetTo";
    }

    /// <summary>
    /// "a[i]": not a lambda, a "[" after the first character, and a final "]".
    /// </summary>
    public static bool IsIndexAccessExpression(string v)
    {
      return !MetaText.IsLambda(v) && v.Length > 1 && v.IndexOf('[', 1) > 0 && v.EndsWith("]");
    }

    /// <summary>
    /// Splits "&lt;Name: a, b&gt;" at the commas that stand outside nested lambdas and quotes. Returns
    /// null when there is no ":".
    /// </summary>
    public static FunctionCall ParseFunctionCall(string v)
    {
      string t = v.Trim();
      t = t.Substring(1, t.Length - 2);
      int pos = t.IndexOf(':');
      if (pos < 0)
        return null;
      FunctionCall fc = new FunctionCall();
      fc.Function = t.Substring(0, pos).Trim();
      string args = t.Substring(pos + 1);
      if (args.Trim() == "")
        return fc;
      int depth = 0;
      bool quoted = false;
      int start = 0;
      for (int i = 0; i < args.Length; i++)
      {
        char c = args[i];
        if (c == '"')
          quoted = !quoted;
        else if (!quoted && c == '<')
          depth++;
        else if (!quoted && c == '>')
          depth--;
        else if (!quoted && depth == 0 && c == ',')
        {
          fc.Arguments.Add(args.Substring(start, i - start).Trim());
          start = i + 1;
        }
      }
      fc.Arguments.Add(args.Substring(start).Trim());
      return fc;
    }
  }
}
