/*
 * The tests check the parsing rules directly on MetaText.Parse, H.ParseFunctionCall and
 * RegisterDistributor, and check register naming through a full compile.
 */
using Xunit;
using Zalnovel.Core;
using static Zalnovel.Core.MetaText;

namespace Zalnovel.Tools.HCL.Tests
{
  public class RuleTests
  {
    [Fact]
    public void ParseNestsByIndentationAndSplitsAtTheFirstSeparator()
    {
      // The blank line is skipped. "a : b : c" splits at its first " : ". "K", at M's indentation
      // plus two, pops back to M, and "N" at indentation zero becomes a second root child.
      MetaTextLine root = MetaText.Parse(
        "M\n  H : 1\n    <G: ?event.Data> : 4\n\n      a : b : c\n  K\nN\n");
      Assert.Equal("", root.Key);
      Assert.Null(root.Parent);
      Assert.Equal(2, root.NodesCount);
      MetaTextLine lambda = root.Nodes[0].QueryNode("H").Nodes[0];
      Assert.Equal("<G: ?event.Data>", lambda.Key);
      Assert.Equal("4", lambda.KeyValue);
      Assert.Equal("a", lambda.Nodes[0].Key);
      Assert.Equal("b : c", lambda.Nodes[0].KeyValue);
      MetaTextLine k = root.Nodes[0].Nodes[1];
      Assert.Equal("K", k.Key);
      Assert.Equal("", k.KeyValue);
      Assert.Same(root.Nodes[0], k.Parent);
      Assert.Equal("N", root.Nodes[1].Key);
    }

    [Fact]
    public void ParseFunctionCallSplitsOutsideNestedLambdasAndQuotes()
    {
      FunctionCall fc = H.ParseFunctionCall("<A: <C: x, y>, \"a, b\">");
      Assert.Equal("A", fc.Function);
      Assert.Equal(new[] { "<C: x, y>", "\"a, b\"" }, fc.Arguments);
      // "<Oops>" has no ":", so ParseFunctionCall returns null.
      Assert.Null(H.ParseFunctionCall("<Oops>"));
    }

    [Fact]
    public void NamedRegistersAreDistributedAndRawOnesWrittenAsIs()
    {
      // The raw #25 is written as is; #A gets #00 and #B gets #01, and both keep them when used
      // again.
      string asm = Compiler.Run("M\n  Go : 4\n    Set\n      #A : #25\n      #B : #A\n      #A : #B\n");
      Assert.Contains(
        "  push\t#25\n  pop\t#00\n  push\t#00\n  pop\t#01\n  push\t#01\n  pop\t#00\n", asm);
      RegisterDistributor distributor = new RegisterDistributor();
      for (int i = 0; i < 25; i++)
        Assert.Equal(i, distributor.GetRegisterIndex("#R" + i));
      // Once 25 names hold 0 to 24, the next name gets Count + 2 = 27, which skips Self at 25 and
      // Activator at 26.
      Assert.Equal(27, distributor.GetRegisterIndex("#R25"));
    }
  }
}
