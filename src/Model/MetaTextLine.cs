using System;
using System.Collections.Generic;

namespace Zalnovel.Model
{
  // SKELETON: replaced by the real implementation
  public class MetaTextLine
  {
    public MetaTextLine(int level, string text) { throw new NotImplementedException(); }
    public MetaTextLine(int level, string key, string keyValue) { throw new NotImplementedException(); }
    public List<MetaTextLine> Nodes { get; } = new List<MetaTextLine>();
    public int NodesCount { get { return Nodes.Count; } }
    public string Key { get; set; }
    public string KeyValue { get; set; }
    public string Value { get; set; }
    public MetaTextLine Parent { get; set; }
    public MetaTextLine QueryNode(string key) { throw new NotImplementedException(); }
    public MetaTextLine QueryOrCreateNode(string key) { throw new NotImplementedException(); }
    public MetaTextLine AddChildren(string key, string value) { throw new NotImplementedException(); }
    public MetaTextLine AddChildren<T>(string key, T value) { throw new NotImplementedException(); }
    public void AddChildren(MetaTextLine child) { throw new NotImplementedException(); }
    public void AddChild(MetaTextLine child) { throw new NotImplementedException(); }
    public MetaTextLine AddNode(string text) { throw new NotImplementedException(); }
    public void AddRange(IEnumerable<MetaTextLine> nodes) { throw new NotImplementedException(); }
    public void Insert(int index, MetaTextLine node) { throw new NotImplementedException(); }
    public bool RemoveNode(MetaTextLine node) { throw new NotImplementedException(); }
    public bool RemoveNode(string key) { throw new NotImplementedException(); }
    public void RemoveNodes(IEnumerable<MetaTextLine> nodes) { throw new NotImplementedException(); }
    public void RemoveNodes(IEnumerable<string> keys) { throw new NotImplementedException(); }
    public void Clear() { throw new NotImplementedException(); }
    public MetaTextLine Clone() { throw new NotImplementedException(); }
    public void InvokeOnNodes(Action<MetaTextLine> f) { throw new NotImplementedException(); }
    public void InvokeOnNodes<T>(Action<MetaTextLine, T> f, T arg) { throw new NotImplementedException(); }
    public bool CheckOnTree(Func<MetaTextLine, bool> predicate) { throw new NotImplementedException(); }
    public List<MetaTextLine> FilterNodes(Func<MetaTextLine, bool> predicate) { throw new NotImplementedException(); }
    public IList<string> GetChildKeyNames() { throw new NotImplementedException(); }
    public void RebuildIndex() { throw new NotImplementedException(); }
    public void AddOrMergeChildren(MetaTextLine node) { throw new NotImplementedException(); }
    public void Replace(string from, string to) { throw new NotImplementedException(); }
    public MetaTextLine Select(string path) { throw new NotImplementedException(); }
    public string Serialize(string indent) { throw new NotImplementedException(); }
    public static bool IsEqual(MetaTextLine a, MetaTextLine b) { throw new NotImplementedException(); }
    public static bool IsEqual(IEnumerable<MetaTextLine> nodes) { throw new NotImplementedException(); }
    public static IList<MetaTextLine> FindUniqueNodes(IEnumerable<MetaTextLine> nodes) { throw new NotImplementedException(); }
    public static string RemoveComments(string line) { throw new NotImplementedException(); }
  }
}
