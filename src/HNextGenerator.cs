/*
 * Translates handler trees read from MetaText into text for a stack machine, one handler per
 * ConvertHandler call, returning a "local" count line followed by the instruction stream. Each
 * handler starts by popping the incoming message into local $00. Store, Set, Send and Raise
 * children then become reads of message fields, register writes and message sends, while Verify
 * sections become chains of comparisons with njump instructions to later section labels. Convert
 * turns any value expression, including lambda calls, into push code, and every generator uses it.
 * Most state is static: FCounter numbers locals and FIndex caches message reads per handler, while
 * the label counters and the mapping table keep growing across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;
using Zalnovel.Core;
using static Zalnovel.Core.MetaText;

namespace Zalnovel.Tools.HCL
{
  /// <summary>
  /// The instance holds only the message segment and the send-label counter; every other field is
  /// static, so all instances share the local counter, the read caches and the mapping table.
  /// </summary>
  internal class HNextGenerator
  {
    /// <summary>
    /// Collects the messages built by InsertSendTo; their ids go into "message" instructions, and
    /// GetMessagesSegment dumps the segment afterwards.
    /// </summary>
    MessagesSegment Messages = new MessagesSegment();
    /// <summary>
    /// Number for the lSS labels in GenerateSend; it is never reset, so labels stay distinct across
    /// every handler converted by this instance.
    /// </summary>
    private int FSends = 0;

    public HNextGenerator()
    {
    }

        /// <summary>
        /// Supplies the separator text for the W(separator) lambda and must be set before such a
        /// lambda is converted.
        /// </summary>
        public static TargetPlatform Platform
        {
            get;
            set;
        }

        /// <summary>
        /// Maps register names to numbers in ConvertRegisterName and must be set before any handler
        /// that names a register is converted.
        /// </summary>
        public static RegisterDistributor Distributor { get; set; }

    /// <summary>
    /// mappings: dfs,mapping -> id
    /// </summary>
    public static List<string> FMappings = new List<string>();
    /// <summary>
    /// Maps the key "dfs.mapping" to its position in FMappings, so QueryMappingId returns the
    /// existing id instead of adding a duplicate path.
    /// </summary>
    public static Dictionary<string, int> FMappingsIndex = new Dictionary<string, int>();
    /// <summary>
    /// Register holding this machine; Raise children and fast-raise handlers send to it.
    /// </summary>
    public static string Self = "#25";
    /// <summary>
    /// Register that the Store flag fills with the incoming message; non-activator handlers read
    /// ?activator values and resend from it.
    /// </summary>
    public static string Activator = "#26";
    /// <summary>
    /// Per-handler cache from "message.param" to the local holding that read, so a repeated read
    /// pushes the local instead of reading the message again.
    /// </summary>
    private static readonly Dictionary<string, int> FIndex = new Dictionary<string, int>();
    /// <summary>
    /// Holds the reads made before the current border; ConvertVerifyHandler restores FIndex from it
    /// at each section, because a jump may have skipped reads made inside an earlier section.
    /// </summary>
    private static Dictionary<string, int> FIndexCopy = new Dictionary<string, int>();
    /// <summary>
    /// Together with FStoredBeforeJump it caps FIndexCopy: GenerateGetArgument adds an entry only
    /// while the copy's count is below their sum.
    /// </summary>
    private static int FBorder = 0;
    private static int FStoredBeforeJump = 0;
    /// <summary>
    /// Next lO label number for GenerateOneOfCheck; each check uses values.Count + 2 numbers, and
    /// the counter is never reset.
    /// </summary>
    private static int FOneOfLabels = 0;
    /// <summary>
    /// True when the handler id is odd; then $00 itself is the activator, so ?activator reads and
    /// resends use $00 instead of the Activator register.
    /// </summary>
    private static bool FIsActivator;
    /// <summary>
    /// Next lrs label number; each four-bound range check uses two.
    /// </summary>
    private static int FRangeCheckLabels = 0;
    /// <summary>
    /// Namespace prefixed to lambda calls whose function name has no dot.
    /// </summary>
    private static string FMachineNamespace;
    /// <summary>
    /// Next free local. $00 holds the message, so each converter bumps this to 1 before use, and
    /// its final value is emitted as the local count.
    /// </summary>
    private static int FCounter;

    /// <summary>
    /// Returns a stable id for a dfs/mapping pair. The first pair gets 0 and stores
    /// "dfs/Mappings/mapping"; asking again for the same pair returns 0 without adding anything.
    /// </summary>
    private static int QueryMappingId(string dfs, string mapping)
    {
      string key = (dfs + "." + mapping);
      int res;
      if (FMappingsIndex.TryGetValue(key, out res))
        return res;
      res = FMappings.Count;
      FMappingsIndex.Add(key, res);
      FMappings.Add(dfs + "/Mappings/" + mapping);
      return res;
    }

    /// <summary>
    /// Resets per-handler state, then picks a converter by the handler's value: "1" emits only
    /// raises, the listed ids go through verification, and all others send directly. FIsActivator
    /// must be set before Convert resolves ?activator values. Both caches are cleared so that no
    /// local from a previous handler is reused.
    /// </summary>
    public string ConvertHandler(MetaTextLine handler)
    {
        FMachineNamespace = handler.Parent.Key;
      FCounter = 0;
      FIsActivator = IsActivator(handler);
      FIndex.Clear();
      FIndexCopy.Clear();
      Console.WriteLine($"Processing {handler.Key}");
      switch (handler.KeyValue)
      {
        case "1":
          return ConvertFastRaiseHandler(handler);

        case "130":
        case "66":
        case "51":
        case "35":
        case "19":
        case "3":
        case "67":
        case "2":
          return ConvertVerifyHandler(handler);
        default:
          return ConvertSendHandler(handler);
      }
    }

    /// <summary>
    /// Fast raise sends every child as a message to Self, with no Store, Set or Verify step. The
    /// local line is built after the body so that FCounter includes every local that Convert
    /// allocated.
    /// </summary>
    private string ConvertFastRaiseHandler(MetaTextLine handler)
    {
      string code = "";
      FCounter++;
      string pops = $"  pop\t$00\n";
      foreach(MetaTextLine l in handler.Nodes)
      {
        pops = InsertSendTo(
          pops,
          Self,
          l);
        pops += "  send\n";
      }
      pops += "  end\n";

      code += $"  local\t{FCounter}\n";
      return code + pops;
    }

    /// <summary>
    /// Runs Store, Set, Send and Raise in that fixed order, so the registers written by Store and
    /// Set are already filled when the sends read them.
    /// </summary>
    public string ConvertSendHandler(MetaTextLine handler)
    {
      string code = "";
      FCounter++;
      string pops = $"  pop\t$00\n";
      MetaTextLine store = handler.QueryNode("Store");
      if (store != null && store.KeyValue == "1")
      {
        pops += $"  push\t$00\n";
        pops += $"  pop\t{Activator}\n";
      }
      GenerateStore(handler, ref pops);
      GenerateSet(handler, ref pops);
      GenerateSend(handler, ref pops);
      GenerateRaise(handler, ref pops);
      pops += "  end\n";

      // Written last but placed first, so FCounter counts $00 plus every local the body allocated;
      // for example, two cached reads give "local 3".
      code += $"  local\t{FCounter}\n";
      return code + pops;
    }

    /// <summary>
    /// Each Raise child becomes a message to Self followed by send.
    /// </summary>
    private void GenerateRaise(MetaTextLine handler, ref string code)
    {
      MetaTextLine raise = handler.QueryNode("Raise");
      if (raise != null)
      {
        foreach (MetaTextLine l in raise.Nodes)
        {
          code = InsertSendTo(
            code,
            Self,
            l);
          code = code + "  send\n";
        }
      }
    }

    /// <summary>
    /// An empty Send value means each child is a target whose own children are messages; otherwise
    /// the value names one target for all children. A target with three comma parts is guarded:
    /// part 2 is a condition evaluated before the send and part 0 is the receiver, while part 1 is
    /// not used. Targets with two or more than three parts emit only labels.
    /// </summary>
    private void GenerateSend(MetaTextLine handler, ref string code)
    {
      MetaTextLine send = handler.QueryNode("Send");
      if (send != null)
      {
        if (string.IsNullOrEmpty(send.KeyValue))
        {
          foreach (MetaTextLine target in send.Nodes)
          {
            foreach (MetaTextLine msg in target.Nodes)
            {
              // A label precedes each message. The guarded case jumps to the next-numbered label,
              // which is either the next message's label or the closing label after the target.
              // Example: with FSends at 0, one guarded message emits lSS00, njump lSS01, the send,
              // then lSS01, leaving FSends at 2.
              code += $"lSS{FSends:D2}:\n";
              string[] lambdaParts = target.KeyValue.Split(',');
              switch (lambdaParts.Length)
              {
                case 1:
                  code = InsertSendTo(
                    code,
                    target.KeyValue,
                    msg);
                  code = code + "  send\n";
                  break;
                case 3:
                  code = code + Convert(lambdaParts[2].Trim());
                  code = code + $"  njump\tlSS{(FSends + 1):D2}\n";
                  code = InsertSendTo(
                    code,
                    lambdaParts[0].Trim(),
                    msg);
                  code = code + "  send\n";
                  break;
              }
              FSends++;
            }
            code += $"lSS{FSends:D2}:\n";
            FSends++;
          }
        }
        else
        {
          foreach (MetaTextLine msg in send.Nodes)
          {
            code = InsertSendTo(code, send.KeyValue, msg);
            code = code + "  send\n";
          }
        }
      }
    }

    /// <summary>
    /// Handler ids with the low bit set are activators, for example "3" and "67" but not "66";
    /// int.Parse throws on a non-numeric value.
    /// </summary>
    private static bool IsActivator(MetaTextLine handler)
    {
      return (int.Parse(handler.KeyValue) & 1) == 1;
    }

    /// <summary>
    /// A non-empty Set value first pushes the object to load. That object is either the activator's
    /// Properties (from $00 for activators, from the Activator register otherwise) or a named
    /// register. Then each child evaluates its value and pops it into the register named by its
    /// key.
    /// </summary>
    private static void GenerateSet(MetaTextLine handler, ref string code)
    {
      MetaTextLine set = handler.QueryNode("Set");
      if (set != null)
      {
        if (!string.IsNullOrEmpty(set.KeyValue))
        {
          if (set.KeyValue == "?activator.Properties")
          {
            if (FIsActivator)
              code += $"  push\t$00\n";
            else
              code += $"  push\t{Activator}\n";
            code += $"  lds\tProperties\n";
            code += $"  get\n";
          }
          else
            code += $"  push\t{ConvertRegisterName(set.KeyValue)}\n";
          code = code + $"  load\n";
        }
        foreach (MetaTextLine l in set.Nodes)
        {
          code = code + Convert(l.KeyValue);
          code += $"  pop\t{ConvertRegisterName(l.Key)}\n";
        }
      }
    }

    /// <summary>
    /// The "1" flag copies the message into Activator. Each child then reads field Key from $00 and
    /// pops it into register Value; both paths of GenerateGetArgument leave the value on the stack
    /// for that pop.
    /// </summary>
    private static void GenerateStore(MetaTextLine handler, ref string code)
    {
      MetaTextLine store = handler.QueryNode("Store");
      if (store != null &&
        store.KeyValue == "1")
      {
        code += $"  push\t$00\n";
        code += $"  pop\t{Activator}\n";
      }

      if (store != null)
      {
        foreach (MetaTextLine l in store.Nodes)
        {
          code = code + GenerateGetArgument("$00", l.Key);
          code = code + $"  pop\t{ConvertRegisterName(l.KeyValue)}\n";
        }
      }
    }

    /// <summary>
    /// Emits code that leaves message field param on the stack and records which local holds it; a
    /// cached key only pushes that local. SourceId and Generation map to the numeric selectors -2
    /// and -4, while the cache key keeps the original name.
    /// </summary>
    private static string GenerateGetArgument(string message, string param)
    {
      string key = $"{message}.{param}";
      int reg;
      if (FIndex.TryGetValue(key, out reg))
      {
        return $"  push\t${reg:D2}\n";
      }
      string code;
      if (param == "SourceId")
        param = "-2";
      if (param == "Generation")
        param = "-4";
      // For "Data.Length", Data is read and cached first, then its length is cached under its own
      // key, so a later read of "Data" reuses the first local.
      if (param.EndsWith(".Length"))
      {
        param = param.Substring(0, param.Length - 7);
        code = GenerateGetArgument(message, param);
        code += "  length\n";
        code += $"  peek\t${FCounter:D2}\n";
        FIndex.Add(key, FCounter);
        FCounter++;
        return code;
      }
      // For "Data[i]", the base is read recursively and the text between the brackets becomes the
      // index; this relies on the expression ending with "]".
      if (H.IsIndexAccessExpression(param))
      {
        int pos = param.IndexOf("[", StringComparison.Ordinal);
        string idx = param.Substring(pos + 1, param.Length - pos - 2);
        param = param.Substring(0, pos);
        code = GenerateGetArgument(message, param);
        code += GenerateExpression(idx);
        code += "  get\n";
        code += $"  peek\t${FCounter:D2}\n";
        FIndex.Add(key, FCounter);
        FCounter++;
        return code;
      }
      code = $"  push\t{message}\n";
      code += $"  lds\t{MessageParamToAsm(param)}\n";
      code += "  get\n";
      code += $"  peek\t${FCounter:D2}\n";
      FIndex.Add(key, FCounter);
      // Only plain field reads enter FIndexCopy, and only while under the border limit; these are
      // the reads that stay reusable after jumps between verify sections.
      if (FIndexCopy.Count < FBorder + FStoredBeforeJump)
        FIndexCopy.Add(key, FCounter);
      FCounter++;
      return code;
    }

    /// <summary>
    /// Selectors -1 to -7 stay numeric; any other name is emitted as a quoted string, so Amount
    /// becomes "Amount".
    /// </summary>
    private static string MessageParamToAsm(string param)
    {
      return param == "-1" || param == "-2" || param == "-3" || param == "-4" || param == "-5" ||
        param == "-6" || param == "-7" ? param : $"\"{param}\"";
    }

    /// <summary>
    /// Builds a Store and Set prologue, then one labeled block per Verify section (l00, l01 and so
    /// on). Each block holds its checks with njumps to a later label, its own Store/Set/Send/Raise,
    /// and an end. A final label follows the last section, and jumps that find no matching section
    /// land there.
    /// </summary>
    public string ConvertVerifyHandler(MetaTextLine handler)
    {
      string code = "";
      FCounter++;
      string pops = $"  pop\t$00\n";
      // The large border keeps every prologue read in FIndexCopy. After GenerateSet the border is
      // fixed at the prologue size.
      FBorder = 1000;
      GenerateStore(handler, ref pops);
      MetaTextLine store = handler.QueryNode("Store");
      if (store != null &&
        store.KeyValue == "1")
      {
        pops += $"  push\t$00\n";
        pops += $"  pop\t{Activator}\n";
      }
      GenerateSet(handler, ref pops);

      // The prologue reads become the shared base. Setting FStoredBeforeJump to 1000 lets reads
      // before the handler's first njump still join the copy, since every path passes through
      // them.
      FBorder = FIndexCopy.Count;
      FStoredBeforeJump = 1000; // infinite

      MetaTextLine verify = handler.QueryNode("Verify");
      int counter = 0;

      int endLabelPosition = 0;
      if (verify != null)
      {
        bool generationCheckNeeded = IsGenerationCheckNeeded(verify);

        // Holds the last source filter tested; a following section with the same filter emits no
        // new SourceId test.
        string sourceFilter = "hclhcl";
        foreach (MetaTextLine va in verify.Nodes)
        {
          pops += $"l{counter:D2}:\n";
          counter++;
          Dictionary<string, string> registers = new Dictionary<string, string>();
          // Entering a section drops cached reads made after the border, because a jump from an
          // earlier section may have skipped them; the entries kept come from FIndexCopy.
          if (FIndex.Count > FBorder)
          {
            FIndex.Clear();
            foreach (KeyValuePair<string, int> item in FIndexCopy)
              FIndex.Add(item.Key, item.Value);
          }
          // A "-" section tests arbitrary expressions instead of message fields. A child with no
          // value is an assignment "target <- source"; any other child compares its key expression
          // with its value.
          if (va.KeyValue == "-")
          {
            foreach (MetaTextLine arg in va.Nodes)
            {
              if (!H.IsKeyword(arg.Key))
              {
                if (string.IsNullOrEmpty(arg.KeyValue))
                {
                  int pos = arg.Key.IndexOf("<-");
                  string target = arg.Key.Substring(0, pos).Trim();
                  string source = arg.Key.Substring(pos + 2).Trim();
                  pops = pops + Convert(source);
                  pops += $"  pop\t{ConvertRegisterName(target)}\n";
                }
                else
                {
                  pops = pops + Convert(arg.Key);
                  if (arg.KeyValue == "")
                    arg.KeyValue = "null";
                  // SetTo stores the tested value in a register, and the pop followed by push
                  // keeps it on the stack for the comparison.
                  var setTo = arg.QueryNode("SetTo");
                  if (setTo != null)
                  {
                    pops += $"  pop\t{ConvertRegisterName(setTo.KeyValue)}\n";
                    pops += $"  push\t{ConvertRegisterName(setTo.KeyValue)}\n";
                  }
                  // A "*" value accepts anything, so no comparison or jump is emitted.
                  if (arg.KeyValue != "*")
                  {
                    // Verificator lambdas (M and L) test the value already on the stack and leave
                    // the result, so no eq is added. Before the first jump they also narrow how
                    // many more reads FIndexCopy may take.
                    if (IsVerificator(arg.KeyValue))
                      if (FStoredBeforeJump > 0)
                        FStoredBeforeJump = FIndexCopy.Count + 1;
                    pops = pops + Convert(arg.KeyValue);
                    if (!IsVerificator(arg.KeyValue))
                      pops += "  eq\t2\n";
                    pops +=
                      $"  njump\tl{FindNextSectionLabelOnConditions(counter, verify, arg):D2}\n";
                    // After a jump, later reads are conditional, so the border is frozen at the
                    // current copy size and nothing more joins FIndexCopy.
                    FStoredBeforeJump = 0;
                    FBorder = FIndexCopy.Count;
                  }
                  endLabelPosition = Math.Max(endLabelPosition, counter);
                }
              }
              
            }
          }
          else
          {
            // Other sections are keyed by a source filter compared with SourceId, and "*" matches
            // any source. A failed test jumps to the first later section with a different filter.
            if (va.KeyValue != "*" && sourceFilter != va.KeyValue)
            {
              pops += GenerateGetArgument("$00", "SourceId");
              pops = pops + Convert(va.KeyValue);
              pops += "  eq\t2\n";
              int next = FindNextSectionLabelOnSourceFilter(counter, verify, va);
              pops +=
                $"  njump\tl{next:D2}\n";
              endLabelPosition = Math.Max(endLabelPosition, next);
              sourceFilter = va.KeyValue;
              FStoredBeforeJump = 0;
              FBorder = FIndexCopy.Count;
            }
            foreach (MetaTextLine item in va.Nodes)
            {
              if (!H.IsKeyword(item.Key))
              {
                // Needed when "*" sections name different generations: each item's value is
                // compared with the message Generation, and a mismatch jumps to a later section.
                if (generationCheckNeeded)
                {
                  pops += GenerateGetArgument("$00", "Generation");
                  pops += Convert(item.KeyValue);
                  pops += "  eq\t2\n";
                  int next = FindNextSectionLabelOnSourceFilter(counter, verify, va);
                  pops +=
                    $"  njump\tl{next:D2}\n";
                  endLabelPosition = Math.Max(endLabelPosition, next);
                  FStoredBeforeJump = 0;
                  FBorder = FIndexCopy.Count;
                }
                foreach (MetaTextLine arg in item.Nodes)
                {
                  // For these sections, SetTo values are copied into fresh locals here and moved
                  // into registers only after every check has passed, so a failed section leaves
                  // the registers unchanged.
                  pops += GenerateGetArgument("$00", arg.Key);
                  var rname = arg.QueryNode("SetTo");
                  if (rname != null)
                  {
                    pops += $"  peek\t${FCounter:D2}\n";
                    registers.Add($"${FCounter:D2}", rname.KeyValue);
                    FCounter++;
                  }
                  if (arg.KeyValue == "")
                    arg.KeyValue = "null";
                  if (IsVerificator(arg.KeyValue))
                    if (FStoredBeforeJump > 0)
                      FStoredBeforeJump = FIndexCopy.Count + 1;

                  pops = pops + Convert(arg.KeyValue);
                  if (!IsVerificator(arg.KeyValue))
                    pops += "  eq\t2\n";

                  // A failed check jumps to the first later section that could still match (see
                  // FindNextSectionLabel); endLabelPosition records whether any jump reaches past
                  // the last section.
                  int pos = FindNextSectionLabel(counter, verify, arg);
                  pops += $"  njump\tl{pos:D2}\n";
                  endLabelPosition = Math.Max(endLabelPosition, pos);
                  FStoredBeforeJump = 0;
                  FBorder = FIndexCopy.Count;
                }
              }
            }
          }
          // Reached only when every check in this section passed. Register names go through
          // ConvertRegisterName; other names are popped as written.
          foreach (KeyValuePair<string, string> mr in registers)
          {
            pops += $"  push\t{mr.Key}\n";
            if (H.IsRegister(mr.Value))
              pops += $"  pop\t{ConvertRegisterName(mr.Value)}\n";
            else
              pops += $"  pop\t{mr.Value}\n";
          }
          GenerateStore(va, ref pops);
          GenerateSet(va, ref pops);
          GenerateSend(va, ref pops);
          GenerateRaise(va, ref pops);
          pops += "  end\n";
        }
        // Closing label for jumps beyond the last section; it needs its own end when a jump
        // targets it or when there are no sections. Example: with three sections, any njump to l03
        // makes endLabelPosition 3 and adds the end.
        pops += $"l{counter:D2}:\n";
        if (verify.Nodes.Count == 0 || endLabelPosition == counter)
          pops += "  end\n";
      }
      else
        pops += "  end\n";

      code += $"  local\t{FCounter}\n";
      return code + pops;
    }

    /// <summary>
    /// True when the non-keyword children of "*" sections carry more than one distinct value;
    /// values 1, 1, 2 return true at the 2, while all-1 values return false.
    /// </summary>
    private bool IsGenerationCheckNeeded(MetaTextLine verify)
    {
      string commonSource = "";
      foreach (MetaTextLine va in verify.Nodes)
      {
        if (va.KeyValue == "*")
        {
          foreach (MetaTextLine arg in va.Nodes)
          {
            if (!H.IsKeyword(arg.Key))
            {
              if (string.IsNullOrEmpty(commonSource))
                commonSource = arg.KeyValue;
              else if (commonSource != arg.KeyValue)
                return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Verificators are lambdas starting with "&lt;M:" or "&lt;L:" (the range and one-of checks),
    /// which consume the value on the stack and push a boolean.
    /// </summary>
    private bool IsVerificator(string value)
    {
      if (MetaText.IsLambda(value))
      {
        return value.Trim().StartsWith("<M:") || value.Trim().StartsWith("<L:");
      }
      return false;
    }

    /// <summary>
    /// counter is the index of the section after the failing one, and a "*" section falls through
    /// to that next section. Otherwise the scan returns the first later section whose filter
    /// differs, or NodesCount (the final label) when all remaining sections share it. Example:
    /// filters A, A, B failing in section 0 give counter 1 and return 2.
    /// </summary>
    private int FindNextSectionLabelOnSourceFilter(int counter, MetaTextLine verify, MetaTextLine section)
    {
      if (counter < verify.Nodes.Count)
      {
        if (section.KeyValue == "*")
          return counter;
        for (int i = counter; i < verify.Nodes.Count; i++)
        {
          if (verify.Nodes[i].KeyValue != section.KeyValue)
            return i;
        }
        return verify.NodesCount;
      }
      return counter;
    }

    /// <summary>
    /// The conditions before cond in its section are known to have passed. Any later non-"-"
    /// section is taken at once; a later "-" section is skipped only when one of its conditions
    /// contradicts a known one. If every remaining section is skipped, counter itself is returned.
    /// </summary>
    private int FindNextSectionLabelOnConditions(int counter, MetaTextLine verify, MetaTextLine cond)
    {
      // constructing known set
      var known = new Dictionary<string, string>();
      for (int i = 0; i < cond.Parent.Nodes.Count && cond.Parent.Nodes[i] != cond; i++)
      {
        var item = UnpackCondition(cond.Parent.Nodes[i]);
        known.Add(item.Item1, item.Item2);
      }
      if (counter < verify.Nodes.Count)
      {
        for (int i = counter; i < verify.Nodes.Count; i++)
        {
          if (verify.Nodes[i].KeyValue != "-")
            return i;
          bool invalidated = false;
          foreach (MetaTextLine arg in verify.Nodes[i].Nodes)
          {
            if (!H.IsKeyword(arg.Key))
            {
              invalidated = IsConditionInvalidated(arg, known);
              if (invalidated)
              {
                break;
              }
            }
          }
          if (!invalidated)
            return i;
        }
      }
      return counter;
    }

    /// <summary>
    /// A condition keyed True or False stores its expression as the value, so the pair is swapped
    /// to (expression, True/False) to match conditions written the other way round.
    /// </summary>
    private Tuple<string, string> UnpackCondition(MetaTextLine l)
    {
      if (l.Key == "True" || l.Key == "False")
      {
        return new Tuple<string, string>(l.KeyValue, l.Key);
      }
      return new Tuple<string, string>(l.Key, l.KeyValue);
    }

    /// <summary>
    /// A condition is invalidated only when its key was already tested earlier in the same section
    /// with a value it cannot share.
    /// </summary>
    private bool IsConditionInvalidated(MetaTextLine l, Dictionary<string, string> known)
    {
      var conditionParams = UnpackCondition(l);

      string old;
      if (known.TryGetValue(conditionParams.Item1, out old))
      {
        return IsInvalidated(conditionParams.Item2, old);
      }
      return false;
    }

    /// <summary>
    /// The arguments before arg in its item are known to have passed. In a later section, a missing
    /// same-keyed item or a different item value marks a different case, and that section is taken.
    /// A section holding an identical copy of arg would fail the same way and is skipped, as is one
    /// requiring a different value for a known argument. With no candidate left, NodesCount selects
    /// the final label.
    /// </summary>
    private int FindNextSectionLabel(int counter, MetaTextLine verify, MetaTextLine arg)
    {
      // constructing known set
      var known = new Dictionary<string, string>();
      for (int i = 0; i < arg.Parent.Nodes.Count && arg.Parent.Nodes[i] != arg; i++)
      {
        known.Add(arg.Parent.Nodes[i].Key, arg.Parent.Nodes[i].KeyValue);
      }
      if (counter < verify.Nodes.Count)
      {
        for (int i = counter; i < verify.Nodes.Count; i++)
        {
          var context = verify.Nodes[i].QueryNode(arg.Parent.Key);
          if (context == null || context.KeyValue != arg.Parent.KeyValue)
            return i;
          // Only the first known argument absent from the section ends the comparison for that
          // section, and the section is then taken unless an earlier argument already invalidated
          // it.
          var late = context.QueryNode(arg.Key);
          if (late != null && MetaTextLine.IsEqual(late, arg))
            continue;
          bool invalidated = false;
          foreach (var i1 in known)
          {
            var argv = context.QueryNode(i1.Key);
            if (argv != null)
            {
              if (IsInvalidated(argv.KeyValue, i1.Value))
              {
                invalidated = true;
                break;
              }
            }
            else
            {
              break;
            }
          }
          if (!invalidated)
            return i;
        }
        return verify.NodesCount;
      }
      return counter;
    }

    /// <summary>
    /// late conflicts with known unless the two overlap: L lists sharing any argument, or a plain
    /// value listed in the other side's L call, do not conflict; otherwise any textual difference
    /// is a conflict. Example: "5" against an L call with arguments 5 and 6 returns false, and "5"
    /// against "6" returns true.
    /// </summary>
    private bool IsInvalidated(string late, string known)
    {
      if (MetaText.IsLambda(late))
      {
        if (MetaText.IsLambda(known))
        {
          FunctionCall l = H.ParseFunctionCall(late);
          FunctionCall k = H.ParseFunctionCall(known);
          if (l.Function == "L" && k.Function == "L")
          {
            foreach (string v in l.Arguments)
              if (k.Arguments.Contains(v))
                return false;
          }
        }
        else
        {
          FunctionCall l = H.ParseFunctionCall(late);
          if (l.Function == "L")
          {
            foreach (string v in l.Arguments)
              if (v == known)
                return false;
          }
        }
      }
      else
      {
        if (MetaText.IsLambda(known))
        {
          FunctionCall k = H.ParseFunctionCall(known);
          if (k.Function == "L")
          {
            foreach (string v in k.Arguments)
              if (v == late)
                return false;
          }
        }
      }
      return late != known;
    }

    /// <summary>
    /// Pushes the receiver, then either resends the received message or builds a new one from its
    /// registered id. Both ?event and ?activator resend; ?activator uses $00 for activators and the
    /// Activator register otherwise. Constant parameters get no code here; each other parameter is
    /// evaluated, peeked into its SetTo register when that names a register, and stored under its
    /// name with set. Callers append the send.
    /// </summary>
    private string InsertSendTo(
      string code,
      string target,
      MetaTextLine msg)
    {
      code = code + Convert(target);
      if (msg.Key == "?event")
      {
        code = code + "  resend\t$00\n";
        return code;
      }
      if (msg.Key == "?activator")
      {
        if (FIsActivator)
          code = code + "  resend\t$00\n";
        else
          code = code + $"  resend\t{Activator}\n";
        return code;
      }

      int msgId = Messages.RegisterMessage(msg);
      code = code + $"  message\t{msgId}\n";
      foreach (MetaTextLine l in msg.Nodes)
      {
        if (!IsConstant(l.KeyValue))
        {
          code = code + Convert(l.KeyValue);
          var r = l.QueryNode("SetTo");
          if (r != null)
          {
            if (H.IsRegister(r.KeyValue))
              code = code + $"  peek\t{ConvertRegisterName(r.KeyValue)}\n";
          }
          code = code + $"  lds\t{MessageParamToAsm(l.Key)}\n";
          code += $"  set\n";
        }
      }
      return code;
    }

    public string GetMessagesSegment()
    {
      return Messages.DumpSegment();
    }

    /// <summary>
    /// Lists the mappings after the header line and the context, one line per mapping whose number
    /// matches the id returned by QueryMappingId.
    /// </summary>
    public string GetDfsIndex(string context)
    {
      string s = "<root> : Kernel/TransformIndex\n";
      s = s + context;
      s = s + "\n";
      for (int i = 0; i < FMappings.Count; i++)
      {
        s = s + "  " + i + " : \"" + FMappings[i] + "\"\n";
      }

      return s;
    }

    /// <summary>
    /// Walks a dotted path: each segment before a dot becomes lds plus get, and a final "Length"
    /// becomes length. Only the first segment of a message path goes through MessageParamToAsm, so
    /// "Command.Expire" gives lds "Command", get, lds Expire, get.
    /// </summary>
    private static string GenerateGet(string expr, bool isMessage)
    {
      // *Command.Parameters.Length -> lds command; get; lds parameters;  get; length
      // *Command.Expire -> lds command; get; lds expire; get
      int pos = expr.IndexOf(".", StringComparison.InvariantCulture);
      if (pos > 0)
      {
        string s = isMessage ? $"  lds\t{MessageParamToAsm(expr.Substring(0, pos))}\n" : $"  lds\t{expr.Substring(0, pos)}\n";
        s = s + "  get\n";
        s = s + GenerateGet(expr.Substring(pos + 1), false);
        return s;
      }
      if (expr == "Length")
      {
        return "  length\n";
      }
      string s2 = isMessage ? $"  lds\t{MessageParamToAsm(expr)}\n" : $"  lds\t{expr}\n";
      s2 += "  get\n";
      return s2;
    }

    /// <summary>
    /// Returns code that pushes the value of data. Tests run in order and the first match wins:
    /// registers, '#' literals, the two marker words, a ".Length" suffix, index access, ?event and
    /// ?activator fields, lambda calls, and finally any other text pushed raw with lds. Because
    /// ".Length" is tested early, "?event.Data.Length" reads Data through the event and then takes
    /// its length.
    /// </summary>
    public static string Convert(string data)
    {
      if (H.IsRegister(data))
      {
        return $"  push\t{ConvertRegisterName(data)}\n";
      }
      if (data.StartsWith("#"))
      {
        return $"  push\t{data}\n";
      }
      if ( data == "<Empty>" )
      {
        return "  lds\tnull\n";
      }
      if ( data == "<master>")
      {
        return "  lds\t\"master\"\n";
      }
      if (data.EndsWith(".Length"))
      {
        string code = Convert(data.Substring(0, data.Length - 7));
        code += "  length\n";
        return code;
      }
      if (H.IsIndexAccessExpression(data))
      {
        int pos = data.IndexOf("[", StringComparison.Ordinal);
        string idx = data.Substring(pos + 1, data.Length - pos - 2);
        data = data.Substring(0, pos);
        string code = Convert(data);
        code += GenerateExpression(idx);
        code += "  get\n";
        return code;
      }
      if (data.StartsWith("?event."))
      {
        return GenerateGetArgument("$00", data.Substring(7));
      }
      if (data.StartsWith("?activator."))
      {
        string code;
        if (FIsActivator)
        {
          code = GenerateGetArgument("$00", data.Substring(11));
        }
        else
        {
          code = $"  push\t{Activator}\n";
          code += GenerateGet(data.Substring(11), true);
        }
        return code;
      }
      // Most cases prepend each argument's code, so the last argument is pushed first and the
      // first ends on top; A(x, y) emits y, x, an empty string and add 3. F and G push in written
      // order instead.
      if (MetaText.IsLambda(data))
      {
        var fc = H.ParseFunctionCall(data);
        if (fc != null)
        {
          switch (fc.Function)
          {
            case "And":
              string codeAnd = "";
              foreach (var l in fc.Arguments)
                codeAnd = Convert(l) + codeAnd;
              codeAnd = codeAnd + $"  and\t{fc.Arguments.Count}\n";
              return codeAnd;
            case "A":
              string codeAdd = "";
              foreach (string l in fc.Arguments)
                codeAdd = Convert(l) + codeAdd;
              codeAdd += "  lds\t\"\"\n";
              codeAdd = codeAdd + $"  add\t{fc.Arguments.Count + 1}\n";
              return codeAdd;
            case "C":
              string codeConcat = "";
              foreach (string l in fc.Arguments)
                codeConcat = Convert(l) + codeConcat;
              codeConcat = codeConcat + $"  append\t{fc.Arguments.Count}\n";
              return codeConcat;
            case "F":
              string codeF = "";
              foreach (string l in fc.Arguments)
                codeF = codeF + Convert(l);
              codeF = codeF + "  get\n";
              return codeF;
            case "G":
              string codeLen = "";
              foreach (string l in fc.Arguments)
                codeLen = codeLen + Convert(l);
              codeLen = codeLen + "  length\n";
              return codeLen;
            // D and E push the step (the second argument, or 1) first and the value on top, then
            // add or subtract the two operands.
            case "D":
              string codeInc = "";
              if (fc.Arguments.Count > 1)
                codeInc = codeInc + Convert(fc.Arguments[1]);
              else
                codeInc += "  lds\t1\n";
              codeInc = codeInc + Convert(fc.Arguments[0]);
              codeInc = codeInc + "  add\t2\n";
              return codeInc;
            case "E":
              string codeDec = "";
              if (fc.Arguments.Count > 1)
                codeDec = codeDec + Convert(fc.Arguments[1]);
              else
                codeDec += "  lds\t1\n";
              codeDec = codeDec + Convert(fc.Arguments[0]);
              codeDec = codeDec + "  sub\t2\n";
              return codeDec;
            case "H":
              string code = "";
              switch (fc.Arguments.Count)
              {
                case 2:
                  foreach (string l in fc.Arguments)
                    code = Convert(l) + code;
                  code += "  scall\tSystem.Vector.Copy\n";
                  break;
                case 3:
                  foreach (string l in fc.Arguments)
                    code = Convert(l) + code;
                  code += "  scall\tSystem.Vector.Copy@1\n";
                  break;
                // With four arguments, the fourth, second and first are pushed in that order, and
                // the third argument emits no code.
                case 4:
                  code = Convert(fc.Arguments[0]) + code;
                  code = Convert(fc.Arguments[1]) + code;
                  code = Convert(fc.Arguments[3]) + code;
                  code += "  scall\tSystem.Vector.Shrink\n";
                  break;
              }
              return code;
            case "I":
              string codeI = "";
              if (fc.Arguments.Count == 3)
              {
                foreach (string l in fc.Arguments)
                  codeI = Convert(l) + codeI;
                codeI += "  scall\tSystem.String.Substring@1\n";
              }
              return codeI;
            case "J":
              string codeAppend = "";
              foreach (string l in fc.Arguments)
                codeAppend = Convert(l) + codeAppend;
              codeAppend = codeAppend + $"  append\t{fc.Arguments.Count}\n";
              return codeAppend;
            case "K":
              string codeToBytes = "";
              foreach (string l in fc.Arguments)
                codeToBytes = Convert(l) + codeToBytes;
              codeToBytes = codeToBytes + $"  tobytes\t{fc.Arguments.Count}\n";
              return codeToBytes;
            // M with two or four bounds becomes a range check; any other count emits a marker line
            // instead of code.
            case "L":
              return GenerateOneOfCheck(fc.Arguments);
            case "M":
              if (fc.Arguments.Count == 2)
              {
                string register = "";
                return GenerateRangeCheck(fc.Arguments[0], fc.Arguments[1], ref register);
              }
              if (fc.Arguments.Count == 4)
              {
                return GenerateRangeCheck(fc.Arguments[0], fc.Arguments[1], fc.Arguments[2], fc.Arguments[3]);
              }
              return $"lambda{fc.Function}!\n";
            case "O":
              string codeT = "";
              foreach (string l in fc.Arguments)
                codeT = Convert(l) + codeT;
              codeT = codeT + $"  tostring\t{fc.Arguments.Count}\n";
              return codeT;
            case "S":
              string codeM = "";
              foreach (string l in fc.Arguments)
                codeM = Convert(l) + codeM;
              codeM = codeM + $"  mod\t{fc.Arguments.Count}\n";
              return codeM;
            case "T":
              string codeToHex = "";
              foreach (string l in fc.Arguments)
                codeToHex = Convert(l) + codeToHex;
              codeToHex = codeToHex + $"  tohex\t{fc.Arguments.Count}\n";
              return codeToHex;
            case "U":
              string codeToInt = Convert(fc.Arguments[0]);
              codeToInt = codeToInt + "  toint\n";
              return codeToInt;
            case "Y":
              string codeLhs = "";
              foreach (string l in fc.Arguments)
                codeLhs = Convert(l) + codeLhs;
              codeLhs = codeLhs + $"  lhs\t{fc.Arguments.Count}\n";
              return codeLhs;
            case "Z":
              string codeRhs = "";
              foreach (string l in fc.Arguments)
                codeRhs = Convert(l) + codeRhs;
              codeRhs = codeRhs + $"  rhs\t{fc.Arguments.Count}\n";
              return codeRhs;
            case "W":
              if (fc.Arguments.Count == 1)
              {
                switch (fc.Arguments[0])
                {
                  case "separator":
                    return $"  lds\t\"{Platform.Separator}\"\n";
                }
              }
              return "";
            // With one argument, its value is pushed first and 1 after it, before event.
            case "V":
              string codeE = "";
              if (fc.Arguments.Count == 1)
                codeE = codeE + "  lds\t1\n";
              foreach (string l in fc.Arguments)
                codeE = Convert(l) + codeE;
              codeE = codeE + "  event\n";
              return codeE;
            // The width defaults to 6 when there is no second argument; a second argument is
            // emitted as text, not converted.
            case "e":
              string codeToBcd = Convert(fc.Arguments[0]);
              if (fc.Arguments.Count > 1)
                codeToBcd = codeToBcd + $"  tobcd\t{fc.Arguments[1]}\n";
              else
                codeToBcd = codeToBcd + "  tobcd\t6\n";
              return codeToBcd;
            case "c":
              string codeNot = Convert(fc.Arguments[0]);
              codeNot = codeNot + "  not\n";
              return codeNot;
            case "d":
              string codeBcdToInt = "";
              foreach (string l in fc.Arguments)
                codeBcdToInt = Convert(l) + codeBcdToInt;
              codeBcdToInt += "  scall\tSystem.Emv.BcdToInt\n";
              return codeBcdToInt;
            // The third argument is the value, and the first two select a mapping whose id comes
            // from QueryMappingId, so repeating a pair reuses its id.
            case "g":
              if (fc.Arguments.Count == 3)
              {
                var ret = Convert(fc.Arguments[2]);
                int id = QueryMappingId(fc.Arguments[0], fc.Arguments[1]);
                ret = ret + $"  convert\t{id}\n";
                return ret;
              }
              return $"lambda{fc.Function}!\n";
            case "l":
              string codePanCrc = "";
              foreach (string l in fc.Arguments)
                codePanCrc = Convert(l) + codePanCrc;
              codePanCrc += "  scall\tSystem.Emv.GetPanCrc\n";
              return codePanCrc;
            case "m":
              string codeMul = "";
              foreach (string l in fc.Arguments)
                codeMul = Convert(l) + codeMul;
              codeMul = codeMul + $"  mul\t{fc.Arguments.Count}\n";
              return codeMul;
            // Each "key=value" item pushes its value, then its key, last item first, so toarray
            // takes twice the item count.
            case "n":
              string codeMap = "";
              foreach (string l in fc.Arguments)
              {
                int i = l.IndexOf("=", StringComparison.Ordinal);
                string key = l.Substring(0, i).Trim();
                string val = l.Substring(i + 1).Trim();
                codeMap = ConvertMakeByteVectorMapItem(key, val) + codeMap;
              }
              codeMap = codeMap + $"  toarray\t{fc.Arguments.Count * 2}\n";
              return codeMap;
            case "o":
              string codeArray = "";
              foreach (string l in fc.Arguments)
                codeArray = Convert(l) + codeArray;
              codeArray = codeArray + $"  toarray\t{fc.Arguments.Count}\n";
              return codeArray;
            case "u":
              string codeEnumItem = "";
              foreach (string l in fc.Arguments)
                codeEnumItem = Convert(l) + codeEnumItem;
              codeEnumItem = codeEnumItem + "  reflect\tenumitem\n";
              return codeEnumItem;
          }
          // Any other function is a call: "System." names go to scall, dotted names are called as
          // written, and bare names get FMachineNamespace as a prefix.
          string codeCall = "";
          foreach (string l in fc.Arguments)
            codeCall = Convert(l) + codeCall;

          if (fc.Function.StartsWith("System."))
            codeCall += $"  scall\t{fc.Function}\n";
          else
          {
            if (fc.Function.IndexOf(".") > 0)
                codeCall += $"  call\t{fc.Function}\n";
            else
              codeCall += $"  call\t{FMachineNamespace}.{fc.Function}\n";
              }
          return codeCall;
        }
        // A lambda that does not parse yields a marker line instead of code.
        return "lambda!\n";
      }
      return $"  lds\t{data}\n";
    }

    /// <summary>
    /// Pushes the value, then the key, for one map entry. Keys become strings. A bracketed value
    /// such as "[x]" loses its brackets, is quoted unless it is an expression, and gets append 1.
    /// </summary>
    private static string ConvertMakeByteVectorMapItem(string key, string val)
    {
      string code = "";
      if (!MetaText.IsString(key))
        key = $"\"{key}\"";
      if (val.StartsWith("[") && val.EndsWith("]"))
      {
        val = val.Substring(1, val.Length - 2);
        if (!MetaText.IsExpression(val))
          val = $"\"{val}\"";
        code = code + Convert(val);
        code = code + "  append\t1\n";
      }
      else
        code = code + Convert(val);
      code = code + Convert(key);
      return code;
    }

    /// <summary>
    /// Index text containing '-' or '+' is split at the first such sign, with '-' checked first.
    /// The object on the stack is saved into a fresh local and the right side is pushed. The left
    /// side is then computed from that object (length or a field get) before sub 2 or add 2.
    /// Example: with FCounter at 5, "Length-1" emits peek $05, lds 1, push $05, length, sub 2.
    /// Plain index text is pushed as a literal.
    /// </summary>
    private static string GenerateExpression(string idx)
    {
      string code = "";
      if (idx.Contains("-"))
      {
        int pos = idx.IndexOf("-", StringComparison.InvariantCulture);
        var left = idx.Substring(0, pos);
        int vector = FCounter;
        FCounter++;
        code = code + $"  peek\t${vector:D2}\n";
        code = code + Convert(idx.Substring(pos + 1));
        code = code + $"  push\t${vector:D2}\n";
        if (left == "Length")
        {
          code += "  length\n";
        }
        else
        {
          code = code + Convert(left);
          code += "  get\n";
        }
        code = code + "  sub\t2\n";
        return code;
      }
      if (idx.Contains("+"))
      {
        int pos = idx.IndexOf("+", StringComparison.InvariantCulture);
        var left = idx.Substring(0, pos);
        int vector = FCounter;
        FCounter++;
        code = code + $"  peek\t${vector:D2}\n";
        code = code + Convert(idx.Substring(pos + 1));
        code = code + $"  push\t${vector:D2}\n";
        if (left == "Length")
        {
          code = code + "  length\n";
        }
        else
        {
          code = code + Convert(left);
          code += "  get\n";
        }
        code = code + "  add\t2\n";
        return code;
      }
      return $"  lds\t{idx}\n";
    }

    /// <summary>
    /// Pops the tested value into a local and compares it with each candidate. A match cjumps to
    /// the True label; falling through pushes False and jumps past that label. Example: with
    /// FOneOfLabels at 4 and two candidates, the code emits lO04 and lO05, cjump lO06, jump lO07,
    /// True at lO06 and the end label lO07, leaving the counter at 8.
    /// </summary>
    private static string GenerateOneOfCheck(IList<string> values)
    {
      int saved = FCounter;
      FCounter++;
      string code = $"  pop\t${saved:D2}\n";

      int i = FOneOfLabels;
      foreach (string l in values)
      {
        code += $"lO{FOneOfLabels:D2}:\n";
        code += $"  push\t${saved:D2}\n";
        code = code + Convert(l);
        code = code + "  eq\t2\n";
        // i + values.Count equals FOneOfLabels after the loop, which is the True label emitted
        // below.
        code = code + $"  cjump\tlO{(i + values.Count):D2}\n";
        FOneOfLabels++;
      }
      code = code + "  lds\tFalse\n";
      code = code + $"  jump\tlO{(FOneOfLabels + 1):D2}\n";
      code += $"lO{FOneOfLabels:D2}:\n";
      code += $"  lds\tTrue\n";
      code += $"lO{FOneOfLabels + 1:D2}:\n";
      FOneOfLabels = FOneOfLabels + 2;
      return code;
    }

    /// <summary>
    /// Checks two intervals, saving the value to a local that both checks reuse. When the first
    /// holds, cjump goes to a label that pushes true; otherwise the second check's result stands.
    /// </summary>
    private static string GenerateRangeCheck(string l1, string u1, string l2, string u2)
    {
      string register = $"{FCounter:D2}";
      FCounter++;
      string code = $"  pop\t${register}\n";
      code += GenerateRangeCheck(l1, u1, ref register);
      code += $"  cjump\tlrs{FRangeCheckLabels:D2}\n";
      code += GenerateRangeCheck(l2, u2, ref register);
      code += $"  jump\tlrs{(FRangeCheckLabels + 1):D2}\n";
      code += $"lrs{FRangeCheckLabels:D2}:\n";
      code += $"  lds\ttrue\n";
      code += $"lrs{FRangeCheckLabels + 1:D2}:\n";
      FRangeCheckLabels = FRangeCheckLabels + 2;
      return code;
    }

    /// <summary>
    /// Bounds use interval text: "[x" or "(x" below, "x]" or "x)" above, and ".." for an open side,
    /// with square brackets giving the inclusive ge and le. An open upper bound needs only the
    /// lower comparison. A closed lower bound keeps the value in a register, allocating one if none
    /// was passed and returning it through ref, and mul 2 joins the two results. Example at
    /// FCounter 3: "[1", "5)" emit peek $03, lds 1, ge, push $03, lds 5, ls, mul 2.
    /// </summary>
    private static string GenerateRangeCheck(string l, string u, ref string register)
    {
      string code = string.IsNullOrEmpty(register) ? "" : $"  push\t${register}\n";
      if (u == "..)" || u == "..]")
      {
        code = code + Convert(l.Substring(1));
        if (l.StartsWith("["))
        {
          code = code + "  ge\n";
        }
        else
        {
          code = code + "  gr\n";
        }
        return code;
      }
      bool needRegister = false;
      if (l != "(.." && l != "[..")
      {
        needRegister = true;
        if (string.IsNullOrEmpty(register))
        {
          register = $"{FCounter:D2}";
          FCounter++;
          code += $"  peek\t${register}\n";
        }
        code = code + Convert(l.Substring(1));

        if (l.StartsWith("["))
        {
          code = code + "  ge\n";
        }
        else
        {
          code = code + "  gr\n";
        }
        code += $"  push\t${register}\n";
      }
      code = code + Convert(u.Substring(0, u.Length - 1));
      if (u.EndsWith("]"))
      {
        code = code + "  le\n";
      }
      else
      {
        code = code + "  ls\n";
      }

      if (needRegister)
        code = code + "  mul\t2\n";

      return code;
    }

    /// <summary>
    /// A register name becomes "#" plus the distributor's index padded to two digits, so index 7
    /// gives "#07".
    /// </summary>
    private static string ConvertRegisterName(string data)
    {
      int id = Distributor.GetRegisterIndex(data);
      return "#" + id.ToString().PadLeft(2, '0');
    }

    /// <summary>
    /// A value counts as constant unless it reads the activator, uses index access, names a
    /// register or is a lambda; InsertSendTo emits no code for constant parameters.
    /// </summary>
    public static bool IsConstant(string value)
    {
      if (value.StartsWith("?activator."))
        return false;
      if (H.IsIndexAccessExpression(value))
        return false;
      if (H.IsRegister(value))
        return false;
      if (MetaText.IsLambda(value))
        return false;
      return true;
    }

    /// <summary>
    /// True once any g lambda has registered a mapping; FMappings is static, so mappings from
    /// earlier handlers count.
    /// </summary>
    public bool HasDfsIndex()
    {
      return FMappings.Count > 0;
    }
  }
}
