using System;
using System.IO;
using Zalnovel.Core;
using Zalnovel.Model;
using static Zalnovel.Core.MetaText;

namespace Zalnovel.Tools.HCL
{
  /// <summary>
  /// HCL &lt;input&gt; &lt;output&gt; [separator]: compiles every handler of every machine in the
  /// input into one assembly file.
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length < 2)
      {
        Console.WriteLine("usage: HCL <input> <output> [separator]");
        return 1;
      }
      MetaTextLine root = MetaText.Parse(File.ReadAllText(args[0]));
      HNextGenerator.Platform = new TargetPlatform { Separator = args.Length > 2 ? args[2] : "/" };
      HNextGenerator.Distributor = new RegisterDistributor();
      HNextGenerator generator = new HNextGenerator();
      string code = "";
      // Each top-level line is a machine, and each of its children a handler.
      foreach (MetaTextLine machine in root.Nodes)
      {
        foreach (MetaTextLine handler in machine.Nodes)
        {
          code += $"{machine.Key}.{handler.Key} : {handler.KeyValue}\n";
          code += generator.ConvertHandler(handler);
        }
      }
      code += generator.GetMessagesSegment();
      File.WriteAllText(args[1], code);
      if (generator.HasDfsIndex())
      {
        string context = $"  Code : \"{Path.GetFileName(args[1])}\"";
        File.WriteAllText(Path.ChangeExtension(args[1], ".dfs"), generator.GetDfsIndex(context));
      }
      return 0;
    }
  }
}
