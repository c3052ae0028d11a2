using System.Collections.Generic;

namespace Zalnovel.Tools.HCL
{
  /// <summary>
  /// Gives each named register an index, in order of first use. 25 and 26 hold Self and
  /// Activator, so they are never given out.
  /// </summary>
  public class RegisterDistributor
  {
    private readonly Dictionary<string, int> FIndexes = new Dictionary<string, int>();

    public int GetRegisterIndex(string name)
    {
      int res;
      if (FIndexes.TryGetValue(name, out res))
        return res;
      res = FIndexes.Count < 25 ? FIndexes.Count : FIndexes.Count + 2;
      FIndexes.Add(name, res);
      return res;
    }
  }
}
