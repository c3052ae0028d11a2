using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// The generator keeps its state in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalnovel.Tools.HCL.Tests
{
  /// <summary>
  /// Runs Program.Main on a handler file in a temp folder and reads what it writes.
  /// </summary>
  internal static class Compiler
  {
    public static string Run(string hcl, params string[] extra)
    {
      string output = OutputPath(hcl, extra);
      // lO and lrs labels carry over from one run to the next, so they are not compared.
      return Regex.Replace(File.ReadAllText(output), @"\b(lO|lrs)\d+", "$1NN");
    }

    public static string OutputPath(string hcl, params string[] extra)
    {
      string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      string input = Path.Combine(dir, "in.hcl");
      string output = Path.Combine(dir, "out.asm");
      File.WriteAllText(input, hcl);
      string[] args = new string[2 + extra.Length];
      args[0] = input;
      args[1] = output;
      extra.CopyTo(args, 2);
      Assert.Equal(0, Program.Main(args));
      return output;
    }
  }
}
