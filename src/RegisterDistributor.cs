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
    private int FNext = 0;

    public int GetRegisterIndex(string name)
    {
      int res;
      if (FIndexes.TryGetValue(name, out res))
        return res;
      if (FNext == 25)
        FNext = 27;
      res = FNext;
      FNext++;
      FIndexes.Add(name, res);
      return res;
    }
  }
}
