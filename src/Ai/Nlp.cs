/*
 * Counts how often adjacent word pairs and triples occur across added texts, then keeps the
 * frequent ones. AddText splits on spaces, strips a trailing comma or colon, drops empty words and
 * tallies each sequence in a dictionary. Optimize moves qualifying entries to Collocations and
 * clears the tallies, so Collocations stays empty until then and later texts start counting from
 * zero.
 */
using System;
using System.Collections.Generic;

namespace Zalnovel.Ai
{
  #region Phrases constructor

  public class Collocation
  {
    public string Text { get; set; }

    public int Count { get; set; }
  }

  public class PhraseConstructor
  {
    public void AddText(string text)
    {
      // split in words
      var splitted = Filter(text.Split(' '));
      // register collocations of 2*2
      for (var i = 0; i < splitted.Count - 1; i++)
        RegisterCollocation(splitted[i] + " " + splitted[i + 1]);
      // register collocations of 3*3
      for (var i = 0; i < splitted.Count - 2; i++)
        RegisterCollocation(splitted[i] + " " + splitted[i + 1] + " " + splitted[i + 2]);
    }

    private static IList<string> Filter(string[] split)
    {
      var result = new List<string>();
      foreach (var item in split)
      {
        var remove = RemovePunctuation(item);
        if (!string.IsNullOrEmpty(remove))
          result.Add(remove);
      }
      return result;
    }

    private static string RemovePunctuation(string s)
    {
      // Removes one trailing character, so "," becomes empty and Filter drops it.
      if (s.EndsWith(",") || s.EndsWith(":"))
        return s.Substring(0, s.Length - 1).Trim();
      return s;
    }

    private readonly List<Collocation> FCollocations = new List<Collocation>();
    private readonly Dictionary<string, Collocation> FIndex = new Dictionary<string, Collocation>();

    private void RegisterCollocation(string s)
    {
      Collocation col;
      if (!FIndex.TryGetValue(s, out col))
      {
        col = new Collocation();
        col.Text = s;
        FIndex.Add(s, col);
      }
      col.Count++;
    }

    public void Optimize(int factor)
    {
      FCollocations.Clear();
      foreach (var kvp in FIndex)
      {
        // The comparison is strict, so a factor of 1 keeps only counts of 2 or more.
        if (kvp.Value.Count > factor)
          FCollocations.Add(kvp.Value);
      }
      FIndex.Clear();
    }

    public IEnumerable<Collocation> Collocations
    {
      get { return FCollocations; }
    }
  }

  #endregion

  internal class NaturalLanguageProcessor
  {
  }
}
