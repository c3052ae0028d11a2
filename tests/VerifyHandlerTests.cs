/*
 * The tests compile Verify handlers and follow the label chain. Each section starts at a label,
 * and any failed test jumps with njump to the next section's label. After the last section comes a
 * label that only ends the handler. Source values and fields read from the event are saved in $
 * slots, and later reads reuse those slots.
 */
using Xunit;

namespace Zalnovel.Tools.HCL.Tests
{
  public class VerifyHandlerTests
  {
    [Fact]
    public void SectionsTestSourceItemsAndFreeConditions()
    {
      // A and B test the source read at key -2 and saved in $01 against 10 and 11. "C : -" has no
      // source test. "#Count <- ?event.Count" stores the value into #00, and "local 5" covers $00
      // to $04.
      string asm = Compiler.Run(
        "M\n" +
        "  Check : 130\n" +
        "    Verify\n" +
        "      A : 10\n" +
        "        Item : 1\n" +
        "          Code : 1\n" +
        "        Raise\n" +
        "          First\n" +
        "      B : 11\n" +
        "        Raise\n" +
        "          Second\n" +
        "      C : -\n" +
        "        #Count <- ?event.Count\n" +
        "        ?event.Kind : 2\n" +
        "        Raise\n" +
        "          Third\n");
      // A failed source test goes on to the next section with another source.
      Assert.StartsWith(
        "M.Check : 130\n  local\t5\n  pop\t$00\n" +
        "l00:\n  push\t$00\n  lds\t-2\n  get\n  peek\t$01\n  lds\t10\n  eq\t2\n  njump\tl01\n" +
        "  push\t$00\n  lds\t\"Code\"\n  get\n  peek\t$02\n  lds\t1\n  eq\t2\n  njump\tl01\n" +
        "  push\t#25\n  message\t0\n  send\n  end\n" +
        "l01:\n  push\t$01\n  lds\t11\n  eq\t2\n  njump\tl02\n" +
        "  push\t#25\n  message\t1\n  send\n  end\n" +
        "l02:\n  push\t$00\n  lds\t\"Count\"\n  get\n  peek\t$03\n  pop\t#00\n" +
        "  push\t$00\n  lds\t\"Kind\"\n  get\n  peek\t$04\n  lds\t2\n  eq\t2\n  njump\tl03\n" +
        "  push\t#25\n  message\t2\n  send\n  end\n" +
        "l03:\n  end\n", asm);
    }

    [Fact]
    public void SourceTestPastTheLastSectionEndsTheHandler()
    {
      // Both sections test the same source 10, so the second section's failed test goes to l02,
      // past the last section.
      string asm = Compiler.Run(
        "M\n" +
        "  Check : 130\n" +
        "    Verify\n" +
        "      A : 10\n" +
        "        Item : 1\n" +
        "          Code : 1\n" +
        "        Raise\n" +
        "          First\n" +
        "      A : 10\n" +
        "        Raise\n" +
        "          Second\n");
      Assert.Contains("  lds\t10\n  eq\t2\n  njump\tl02\n", asm);
      Assert.Contains("  njump\tl01\n", asm);
      // l02 only ends the handler, and First and Second remain messages 0 and 1.
      Assert.EndsWith("l02:\n  end\nmessages\n  0 : First\n  1 : Second\n", asm);
    }

    [Fact]
    public void RepeatedLengthReadPushesTheSlotItWrote()
    {
      // The first Data.Length read saves Data in $02 and its length in $03; the second read pushes
      // $03 instead of reading Data again.
      string asm = Compiler.Run(
        "M\n" +
        "  Check : 130\n" +
        "    Verify\n" +
        "      A : 10\n" +
        "        Head : 1\n" +
        "          Data.Length : <M: [1, 8]>\n" +
        "        Body : 1\n" +
        "          Data.Length : 4\n" +
        "        Raise\n" +
        "          Ok\n");
      Assert.Contains("  lds\t\"Data\"\n  get\n  peek\t$02\n  length\n  peek\t$03\n", asm);
      Assert.Contains("  njump\tl01\n  push\t$03\n  lds\t4\n  eq\t2\n", asm);
    }
  }
}
