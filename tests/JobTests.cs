/*
 * Each test compiles a small handler file through Compiler.Run, or through Compiler.OutputPath
 * when the .dfs file beside the output must also be read, and matches the assembly text. In that
 * text, lO and lrs labels are already replaced by NN. The tests cover, in turn: raising to Self,
 * the Store, Set, Send and Raise sections, checks and calls built from expressions, the messages
 * segment, the dfs index, and the usage message.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Zalnovel.Tools.HCL.Tests
{
  public class JobTests
  {
    [Fact]
    public void FastRaiseHandlerSendsEachMessageToSelf()
    {
      // "Ready" becomes message 0, and "?event" is resent from $00, the slot that the incoming
      // event is popped into. Both go to #25, a raw register that is written as is.
      string asm = Compiler.Run("M\n  Start : 1\n    Ready\n    ?event\n");
      // StartsWith leaves the messages segment at the end of the output out of the comparison.
      Assert.StartsWith(
        "M.Start : 1\n  local\t1\n  pop\t$00\n" +
        "  push\t#25\n  message\t0\n  send\n" +
        "  push\t#25\n  resend\t$00\n  send\n  end\n", asm);
    }

    [Fact]
    public void SendHandlerStoresSetsSendsAndRaises()
    {
      // Named registers take indexes in the order the expected code uses them: #Amount 0, #Label
      // 1, #Display 2, #Wanted 3 and #Printer 4. Show, Print and Paid become messages 0, 1 and 2.
      string asm = Compiler.Run(
        "M\n" +
        "  Pay : 4\n" +
        "    Store : 1\n" +
        "      Amount : #Amount\n" +
        "    Set\n" +
        "      #Label : <C: \"Pay\", #Amount>\n" +
        "    Send\n" +
        "      To : #Display\n" +
        "        Show\n" +
        "          Text : #Label\n" +
        "      To : #Printer, _, #Wanted\n" +
        "        Print\n" +
        "    Raise\n" +
        "      Paid\n");
      // The Print send is guarded by #03 (#Wanted) through njump lSS03, and Paid is sent to #25 at
      // the end.
      Assert.StartsWith(
        "M.Pay : 4\n  local\t2\n  pop\t$00\n" +
        "  push\t$00\n  pop\t#26\n  push\t$00\n  pop\t#26\n" +
        "  push\t$00\n  lds\t\"Amount\"\n  get\n  peek\t$01\n  pop\t#00\n" +
        "  push\t#00\n  lds\t\"Pay\"\n  append\t2\n  pop\t#01\n" +
        "lSS00:\n  push\t#02\n  message\t0\n  push\t#01\n  lds\t\"Text\"\n  set\n  send\n" +
        "lSS01:\nlSS02:\n  push\t#03\n  njump\tlSS03\n  push\t#04\n  message\t1\n  send\n" +
        "lSS03:\n  push\t#25\n  message\t2\n  send\n  end\n", asm);
    }

    [Fact]
    public void ExpressionsBecomeChecksAndCalls()
    {
      // The third argument ":" becomes the platform separator, so <W: separator> loads "\":\""
      // into #01.
      string asm = Compiler.Run(
        "M\n" +
        "  Go : 130\n" +
        "    Verify\n" +
        "      S : -\n" +
        "        ?event.A : <L: 1, 2>\n" +
        "        ?event.B : <M: [1, 5), [7, 9]>\n" +
        "        ?event.K : <L: ?event.N, 3>\n" +
        "        ?event.D : <M: [10, ..), (1, 2)>\n" +
        "        ?event.Data[Length-?event.Off] : 5\n" +
        "        Set\n" +
        "          #C : <System.X: 1, <Calc: #C>>\n" +
        "          #D : <W: separator>\n", ":");
      // <L: 1, 2> compares the saved value $02 with each item through eq 2 and cjump, then leaves
      // False, or True on a match, for the njump to l01.
      Assert.Contains(
        "  peek\t$01\n  pop\t$02\n" +
        "lONN:\n  push\t$02\n  lds\t1\n  eq\t2\n  cjump\tlONN\n" +
        "lONN:\n  push\t$02\n  lds\t2\n  eq\t2\n  cjump\tlONN\n" +
        "  lds\tFalse\n  jump\tlONN\nlONN:\n  lds\tTrue\nlONN:\n  njump\tl01\n", asm);
      // <M: [1, 5), [7, 9]> tests "[" with ge, ")" with ls and "]" with le, and joins each pair of
      // bounds with mul 2.
      Assert.Contains(
        "  peek\t$03\n  pop\t$04\n  push\t$04\n  lds\t1\n  ge\n  push\t$04\n  lds\t5\n  ls\n  mul\t2\n" +
        "  cjump\tlrsNN\n  push\t$04\n  lds\t7\n  ge\n  push\t$04\n  lds\t9\n  le\n  mul\t2\n" +
        "  jump\tlrsNN\nlrsNN:\n  lds\ttrue\nlrsNN:\n  njump\tl01\n", asm);
      // Values that checks and index expressions save keep their slots through nested reads.
      Assert.Contains(
        "  peek\t$05\n  pop\t$06\nlONN:\n  push\t$06\n  push\t$00\n  lds\t\"N\"\n  get\n  peek\t$07\n" +
        "  eq\t2\n  cjump\tlONN\nlONN:\n  push\t$06\n  lds\t3\n", asm);
      // "[10, ..)" has no upper bound, so it gives only the ge test.
      Assert.Contains(
        "  peek\t$08\n  pop\t$09\n  push\t$09\n  lds\t10\n  ge\n  cjump\tlrsNN\n  push\t$09\n  lds\t1\n", asm);
      // The index expression saves the source and the indexed value in $10 and $11 before it reads
      // ?event.Off into $12 and takes the length of $11.
      Assert.Contains(
        "  peek\t$10\n  peek\t$11\n  push\t$00\n  lds\t\"Off\"\n  get\n  peek\t$12\n  push\t$11\n  length\n", asm);
      // Arguments are pushed last first: the <Calc: #C> result, called as M.Calc, comes before 1,
      // and then System.X is called with scall.
      Assert.Contains(
        "  push\t#00\n  call\tM.Calc\n  lds\t1\n  scall\tSystem.X\n  pop\t#00\n" +
        "  lds\t\":\"\n  pop\t#01\n", asm);
    }

    [Fact]
    public void MessagesSegmentHoldsConstantFieldsOnly()
    {
      // "Text : hello" is constant; "Size : #Size" is not.
      string asm = Compiler.Run("M\n  Go : 4\n    Raise\n      Note\n        Text : hello\n        Size : #Size\n");
      // Only the non-constant field is set in code, at run time.
      Assert.Contains("  message\t0\n  push\t#00\n  lds\t\"Size\"\n  set\n  send\n", asm);
      // The constant field alone is listed under its message in the messages segment.
      Assert.EndsWith("messages\n  0 : Note\n    Text : hello\n", asm);
    }

    [Fact]
    public void DfsIndexListsEachMappingOnce()
    {
      string output = Compiler.OutputPath(
        "M\n" +
        "  Go : 4\n" +
        "    Set\n" +
        "      #A : <g: dfsTest, codes, 1>\n" +
        "      #B : <g: dfsTest, names, 2>\n" +
        "      #C : <g: dfsTest, codes, 3>\n");
      // Each <g:> lambda gives one convert with an id; the two "codes" mappings share an id.
      MatchCollection ids = Regex.Matches(File.ReadAllText(output), @"convert\t(\d+)");
      Assert.Equal(3, ids.Count);
      Assert.Equal(ids[0].Groups[1].Value, ids[2].Groups[1].Value);
      Assert.NotEqual(ids[0].Groups[1].Value, ids[1].Groups[1].Value);
      string dfs = File.ReadAllText(Path.ChangeExtension(output, ".dfs"));
      // The header comes from the context that Program.Main builds from the output file's name.
      Assert.StartsWith("<root> : Kernel/TransformIndex\n  Code : \"out.asm\"\n", dfs);
      Assert.Contains($"  {ids[0].Groups[1].Value} : \"dfsTest/Mappings/codes\"\n", dfs);
      Assert.Contains($"  {ids[1].Groups[1].Value} : \"dfsTest/Mappings/names\"\n", dfs);
    }

    [Fact]
    public void NoArgumentsGivesUsage()
    {
      // Console.Out is restored in finally, so a failed assertion does not leave later output
      // going into the StringWriter.
      TextWriter stdout = Console.Out;
      StringWriter captured = new StringWriter();
      Console.SetOut(captured);
      try
      {
        // With no arguments, Main prints the usage and returns 1 before it reads any file.
        Assert.Equal(1, Program.Main(new string[0]));
      }
      finally
      {
        Console.SetOut(stdout);
      }
      Assert.StartsWith("usage: HCL <input> <output>", captured.ToString());
    }
  }
}
