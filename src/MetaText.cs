using System;
using System.Collections.Generic;

namespace Zalnovel.Core
{
  /// <summary>
  /// Indented "Key : Value" text: a node a line, each line a child of the nearest line above it
  /// that is indented less.
  /// </summary>
  public static class MetaText
  {
    public class MetaTextLine
    {
      public MetaTextLine Parent { get; set; }
      public string Key { get; set; } = "";
      public string KeyValue { get; set; } = "";
      public List<MetaTextLine> Nodes { get; } = new List<MetaTextLine>();

      public int NodesCount
      {
        get { return Nodes.Count; }
      }

      /// <summary>
      /// The first child with this key, or null.
      /// </summary>
      public MetaTextLine QueryNode(string key)
      {
        return Nodes.Find(n => n.Key == key);
      }

      /// <summary>
      /// Same key, value and children, recursively.
      /// </summary>
      public static bool IsEqual(MetaTextLine a, MetaTextLine b)
      {
        if (a.Key != b.Key || a.KeyValue != b.KeyValue || a.NodesCount != b.NodesCount)
          return false;
        for (int i = 0; i < a.NodesCount; i++)
        {
          if (!IsEqual(a.Nodes[i], b.Nodes[i]))
            return false;
        }
        return true;
      }
    }

    public static bool IsString(string v)
    {
      return v.Length > 1 && v.StartsWith("\"") && v.EndsWith("\"");
    }

    public static bool IsLambda(string v)
    {
      string t = v.Trim();
      return t.StartsWith("<") && t.EndsWith(">");
    }

    /// <summary>
    /// A value that is code rather than plain text: a lambda, a quoted string, a "?" reference or a
    /// "#" register.
    /// </summary>
    public static bool IsExpression(string v)
    {
      return IsLambda(v) || IsString(v) || v.StartsWith("?") || v.StartsWith("#");
    }

    /// <summary>
    /// Returns the root line: an empty key, no parent, and the text's top-level lines as children.
    /// A line is split at its first " : "; a line without one is a key with an empty value.
    /// </summary>
    public static MetaTextLine Parse(string text)
    {
      MetaTextLine root = new MetaTextLine();
      // The open lines, each with its indentation; the root is indented less than any line.
      var open = new Stack<Tuple<int, MetaTextLine>>();
      open.Push(new Tuple<int, MetaTextLine>(-1, root));
      foreach (string raw in text.Split('\n'))
      {
        string line = raw.Trim();
        if (line == "")
          continue;
        int indent = raw.Length - raw.TrimStart().Length;
        while (open.Peek().Item1 >= indent)
          open.Pop();
        MetaTextLine l = new MetaTextLine();
        int pos = line.IndexOf(" : ", StringComparison.Ordinal);
        if (pos < 0)
          l.Key = line;
        else
        {
          l.Key = line.Substring(0, pos).Trim();
          l.KeyValue = line.Substring(pos + 3).Trim();
        }
        l.Parent = open.Peek().Item2;
        l.Parent.Nodes.Add(l);
        open.Push(new Tuple<int, MetaTextLine>(indent, l));
      }
      return root;
    }
  }
}
