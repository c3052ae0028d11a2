using System.Collections.Generic;
using static Zalnovel.Core.MetaText;

namespace Zalnovel.Tools.HCL
{
  /// <summary>
  /// The messages that the handlers build. Their constant fields are written here; the others are
  /// set by the code that builds the message.
  /// </summary>
  internal class MessagesSegment
  {
    private readonly List<MetaTextLine> FMessages = new List<MetaTextLine>();

    /// <summary>
    /// Returns the message's id: 0, 1, 2... in order of registration.
    /// </summary>
    public int RegisterMessage(MetaTextLine msg)
    {
      FMessages.Add(msg);
      return FMessages.Count - 1;
    }

    public string DumpSegment()
    {
      string s = "messages\n";
      for (int i = 0; i < FMessages.Count; i++)
      {
        s += $"  {i} : {FMessages[i].Key}\n";
        foreach (MetaTextLine field in FMessages[i].Nodes)
        {
          if (HNextGenerator.IsConstant(field.KeyValue))
            s += $"    {field.Key} : {field.KeyValue}\n";
        }
      }
      return s;
    }
  }
}
