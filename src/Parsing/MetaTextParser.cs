using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalnovel.Diagnostics;
using Zalnovel.Model;

namespace Zalnovel.Parsing
{
  /// <summary>
  /// Reads MetaText files (.utx, .htx, .def): one node per line, indentation gives nesting,
  /// "//" starts a comment, blank lines are skipped.
  /// </summary>
  public static class MetaTextParser
  {
    #region Constructors

    static MetaTextParser()
    {
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Parses a file into a root container (empty Key and KeyValue, its own Parent) whose
    /// children are the top-level lines. Prints a diagnostic and returns null if the file
    /// cannot be read.
    /// </summary>
    public static MetaTextLine ParseFile(string path)
    {
      return ParseFile(path, null);
    }

    /// <summary>
    /// As <see cref="ParseFile(string)"/>; with a terminator, a file that cannot be read is
    /// fatal: "[FATAL] ..." is printed and the process ends with exit code 1.
    /// </summary>
    public static MetaTextLine ParseFile(string path, Terminator terminator)
    {
      string text;
      try
      {
        // The writers use code page 1251; a byte order mark overrides it.
        text = File.ReadAllText(path, Encoding.GetEncoding(1251));
      }
      catch (Exception ex)
      {
        if (terminator != null)
        {
          Console.WriteLine("[FATAL] Cannot read file {0}: {1}", path, ex.Message);
          Environment.Exit(1);
        }
        Console.WriteLine("[ERROR] Cannot read file {0}: {1}", path, ex.Message);
        return null;
      }
      return Parse(text);
    }

    #endregion

    #region Private Methods

    private static MetaTextLine Parse(string text)
    {
      var root = new MetaTextLine(0, "");
      root.Parent = root;
      // Open nodes with their indentation widths; the root is below any indentation.
      var stack = new List<KeyValuePair<int, MetaTextLine>>();
      stack.Add(new KeyValuePair<int, MetaTextLine>(-1, root));
      using (var reader = new StringReader(text))
      {
        string line;
        while ((line = reader.ReadLine()) != null)
        {
          line = MetaTextLine.RemoveComments(line);
          if (line.Trim().Length == 0)
            continue;
          var width = IndentWidth(line);
          while (stack[stack.Count - 1].Key >= width)
            stack.RemoveAt(stack.Count - 1);
          var node = new MetaTextLine(stack.Count - 1, line);
          stack[stack.Count - 1].Value.AddChild(node);
          stack.Add(new KeyValuePair<int, MetaTextLine>(width, node));
        }
      }
      return root;
    }

    /// <summary>
    /// Width of the leading whitespace; a tab counts as two columns.
    /// </summary>
    private static int IndentWidth(string line)
    {
      var width = 0;
      foreach (var c in line)
      {
        if (c == '\t')
          width += 2;
        else if (char.IsWhiteSpace(c))
          width++;
        else
          break;
      }
      return width;
    }

    #endregion
  }
}
