using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;
using Zalnovel.Tools.HCL;

namespace Zalnovel.Core
{
  /// <summary>
  /// The table of messages that handler code sends literally. Each distinct message (name,
  /// generation and constant params) gets an id; the code then sets only the non-constant params
  /// at run time. DumpSegment writes the table as messages.hdef:
  /// <code>
  /// &lt;root&gt; : Kernel/Messages
  /// 0 : Lamp.Blink
  ///   Generation : 1
  ///   Params
  ///     Count : 3
  /// </code>
  /// </summary>
  public class MessagesSegment
  {
    #region Fields

    // Registered messages in id order, each a list of its dump lines.
    private readonly List<List<string>> FMessages = new List<List<string>>();
    // Message content (the dump lines joined) to its id.
    private readonly Dictionary<string, int> FIds = new Dictionary<string, int>();

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns the id of msg, 0-based in first-registration order. Messages with the same name,
    /// generation (msg.KeyValue) and constant params share one id. Params whose value
    /// HNextGenerator.IsConstant rejects are left out: the code sets them itself.
    /// </summary>
    public int RegisterMessage(MetaTextLine msg)
    {
      var lines = new List<string>();
      if (msg.KeyValue != "")
        lines.Add("  Generation : " + msg.KeyValue);
      var constants = msg.Nodes.Where(p => HNextGenerator.IsConstant(p.KeyValue)).ToList();
      if (constants.Count > 0)
      {
        lines.Add("  Params");
        foreach (var p in constants)
          lines.Add("    " + (p.KeyValue == "" ? p.Key : p.Key + " : " + p.KeyValue));
      }
      var content = msg.Key + "\n" + string.Join("\n", lines);
      int id;
      if (!FIds.TryGetValue(content, out id))
      {
        id = FMessages.Count;
        FIds.Add(content, id);
        lines.Insert(0, id + " : " + msg.Key);
        FMessages.Add(lines);
      }
      return id;
    }

    /// <summary>
    /// The registered messages as MetaText, lines joined with "\n".
    /// </summary>
    public string DumpSegment()
    {
      var lines = new List<string> { "<root> : Kernel/Messages" };
      foreach (var m in FMessages)
        lines.AddRange(m);
      return string.Join("\n", lines);
    }

    #endregion
  }
}
