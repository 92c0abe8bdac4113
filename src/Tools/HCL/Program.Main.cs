/*
 * Holds the entry point of the HCL compiler, the static state that the rest of the partial Program
 * class shares, and a set of helper types. Main registers code-page encodings, prints the banner,
 * parses the command line and hands the parsed arguments to Run. Its exit code is Run's result, or
 * 0x70000001 when the arguments cannot be parsed. UpdateSchemeHive expands template instances in a
 * scheme document into flat Instances and Links sections. RegisterDistributor hands out register
 * names to variables, with a rollback-able transaction. The remaining classes are structure
 * transformation rules, each with a match pattern and a Fire action that rewrites the matched node
 * and returns whether it changed anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalnovel.Ai;
using Zalnovel.Core;
using Zalnovel.Diagnostics;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
  public partial class Program
  {
    /// <summary>
    /// All of these statics live for the whole process and are shared by every part of the partial
    /// Program class, so any state left by one compilation step is seen by the next.
    /// </summary>
    private static readonly Dictionary<string, MetaTextLine> FHandlers = new Dictionary<string, MetaTextLine>();
    /// <summary>
    /// Starts as true, so a loop that runs until nothing changes makes at least one pass.
    /// </summary>
    private static bool FChanged = true;
    private static readonly HierarchicalTransformator FTransformator = new HierarchicalTransformator();
    private static readonly Transformator FOptimizer = new Transformator();
    private static int FUsedRegisters = 0;
    private static readonly List<string> FAsmFiles = new List<string>();
    private static bool FNeedRegisterForActivator = false;
    private static readonly HashSet<string> FVisited = new HashSet<string>();

    #region Forms

    private class MappingDescriptor
    {
      public string Expression { get; set; }

      public MetaTextLine Mapping { get; set; }
    }

    private class UnifiedForm
    {
      public string Expression { get; set; }

      public Dictionary<string, string> Mapping { get; set; }
    }

    private class Form
    {
      public string FormName { get; set; }

      public List<string> Arguments { get; set; }
    }

    #endregion

    #region Differences

    private class Difference
    {
      public Difference(string root, string v1, string v2)
      {
        Root = root;
        Value1 = v1;
        Value2 = v2;
      }

      public string Root { get; set; }

      public string Value1 { get; set; }

      public string Value2 { get; set; }
    }

    private class UnifiedDifference
    {
      public UnifiedDifference()
      {
        Values = new List<string>();
      }

      public string Root { get; set; }

      public List<string> Values { get; set; }
    }

    #endregion

    #region Variable name rewrite dictionaries

    /// <summary>
    /// Maps each form prefix to a one-character tag, keeping the leading "&lt;" and the trailing
    /// ":" so that a replacement swaps only the prefix. Several spellings share one tag, for
    /// example "&lt;Concat:" and "&lt;concat:" both become "&lt;A:", and "&lt;MakeByteVector:" and
    /// "&lt;ToByteVector:" both become "&lt;J:".
    /// </summary>
    private static readonly Dictionary<string, string> FForms =
      new Dictionary<string, string>
        {
          { "<Concat:", "<A:" },
          { "<concat:", "<A:" },
          { "<format:", "<B:" },
          { "<Format:", "<B:" },
          { "<append:", "<C:" },
          { "<Append:", "<C:" },
          { "<inc:", "<D:" },
          { "<dec:", "<E:" },
          { "<get:", "<F:" },
          { "<sizeof:", "<G:" },
          { "<Copy:", "<H:" },
          { "<copy:", "<H:" },
          { "<substr:", "<I:" },
          { "<MakeByteVector:", "<J:" },
          { "<ToByteVector:", "<J:" },
          { "<GetBytes:", "<K:" },
          { "<oneof:", "<L:" },
          { "<range:", "<M:" },
          { "<regexp:", "<N:" },
          { "<regex:", "<N:" },
          { "<ToString:", "<O:" },
          { "<HexToInt:", "<P:" },
          { "<CheckBit:", "<Q:" },
          { "<StartsWith:", "<R:" },
          { "<mod:", "<S:" },
          { "<ToHex:", "<T:" },
          { "<ToInt:", "<U:" },
          { "<MakeEvent:", "<V:" },
          { "<Platform:", "<W:" },
          { "<IfWin32:", "<X:" },
          { "<lhs:", "<Y:" },
          { "<rhs:", "<Z:" },
          { "<Mask:", "<a:" },
          { "<MakeDictionary:", "<b:" },
          { "<Not:", "<c:" },
          { "<not:", "<c:" },
          { "<BcdToInt:", "<d:" },
          { "<IntToBcd:", "<e:" },
          { "<GetNow:", "<f:" },
          { "<Transform:", "<g:" },
          { "<Recognize:", "<h:" },
          { "<TestAndSet:", "<i:" },
          { "<TestAndReset:", "<j:" },
          { "<Compress:", "<k:" },
          { "<GetPanCrc:", "<l:" },
          { "<mul:", "<m:" },
          { "<MakeByteVectorMap:", "<n:" },
          { "<MakeArray:", "<o:" },
          { "<ToArray:", "<o:" },
          { "<MakeSelector:", "<p:" },
          { "<Select:", "<q:" },
          { "<ToCygdrive:", "<r:" },
          { "<?:", "<s:" },
          { "<eval:", "<t:" },
          { "<ReflectEnumItemCode:", "<u:" },
          { "<BcdToString:", "<v:" },
          { "<EndsWith:", "<w:" }
        };

    private static readonly Dictionary<string, string> FActivatorRule = new Dictionary<string, string>();

    #endregion

    #region DSL templates

    private static readonly List<DslTemplate> FDslTemplates = new List<DslTemplate>();

    #endregion

    #region Mappings

    private static int FMappingsCounter = 0;
    private static readonly MetaTextLine FHclTransforms = new MetaTextLine(0, "Hcl");
    /// <summary>
    /// This relies on static initializers running in textual order: FHclTransforms is built first,
    /// and "Mappings" becomes its child.
    /// </summary>
    private static readonly MetaTextLine FHclMappings = FHclTransforms.AddChildren("Mappings", "");
    private static readonly Dictionary<string, string> FNewHandlers = new Dictionary<string, string>();

    #endregion

    private static readonly List<string> FHandlersToDelete = new List<string>();
    // The parts that ExpandAsync and ExpandAwait detach from an Invoke or a Send into the reply rule.
    private static readonly HashSet<string> FReplyParts = new HashSet<string> {"Await", "Send", "Raise", "Invoke", "Set", "Select"};
    private static int FGeneratedHandlersCount = 0;

    #region Injections

    // Компонент инъекции
    public class InjectionType
    {
      // Конструктор
      public InjectionType(string fieldName, MetaTextLine scope, MetaTextLine target)
      {
        FieldName = fieldName;
        Scope = scope;
        Target = target;
      }

      public string FieldName { get; set; }
      public MetaTextLine Scope { get; set; }
      public MetaTextLine Target { get; set; }
    }

    // Контейнер инъекций
    private static readonly List<InjectionType> FInjections = new List<InjectionType>();

    #endregion

    // Код завершения, который возвращает Run
    private static int FExitCode = 0;

    #region Variables

    // Локальные переменные и их индексы
    private static readonly Dictionary<string, string> FVariables = new Dictionary<string, string>();
    private static int FCounter = 0;
    // Глобальные переменные
    private static readonly List<string> FGlobalVariables = new List<string>();
    // Используемость глобальных переменных
    private static readonly Dictionary<string, int> FGlobalVariablesUsage = new Dictionary<string, int>();

    // Сопоставление имен переменных (глобальных) их типам
    private static readonly Dictionary<string, IList<string>> FGlobalVariableTypes =
      new Dictionary<string, IList<string>>();

    #endregion

    // Максимальное использованное значение регистра
    private static int FMaxUsedRegister = 0;

    // Число прошедших алгоритм разметки секций
    private static int FSections = 0;

    /// <summary>
    /// Starts at 9 rather than 0.
    /// </summary>
    private static int FMaxLocalVariableIndex = 9;

    /// <summary>
    /// Expands every instance whose template file exists into the top-level scheme. For each one,
    /// the template's Properties are overridden from the instance's child nodes and substituted
    /// into the template's Instances and Links. Those nodes are then renamed with the instance key
    /// as a prefix and appended to the top-level sections. Finally all links are renumbered.
    /// </summary>
    private static void UpdateSchemeHive(string root, MetaTextLine schemaDoc)
    {
      // ReSharper disable once ComplexConditionExpression
      var instances = new List<MetaTextLine>();

      var instDoc = schemaDoc.QueryNode("Instances");
      var linksDoc = schemaDoc.QueryNode("Links");

      // Собираем список всех инстанций--шаблонов
      foreach (var inst in instDoc.Nodes)
      {
        if (File.Exists(root + Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar + inst.KeyValue + ".utx"))
          instances.Add(inst);
      }

      // Для каждого шаблона
      foreach (var instance in instances)
      {
        Console.WriteLine("Expanding template " + instance.KeyValue + " for node " + instance.Key);

        // Открываем файл шаблона
        var templateDoc = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "Templates" + Path.DirectorySeparatorChar + instance.KeyValue + ".utx");

        // Проверяем, есть ли в нем корень
        if (templateDoc != null)
        {
          templateDoc = templateDoc.QueryNode("Template");
          if (templateDoc == null)
          {
            Console.WriteLine("[ERROR] Template file {0} is malformed!", instance.KeyValue + ".utx");
            continue;
          }
          // Создаем словарь для свойств инстанции
          var properties = new Dictionary<string, string>();
          // Подставляем параметры, заменяем шаблонные переменные
          var dec = templateDoc.QueryNode("Properties") ?? templateDoc.AddNode("Properties");

          // Properties the template does not declare are ignored after a warning; declared ones
          // not set by the instance keep the template's default value.
          foreach (var mp in instance.Nodes)
          {
            var ap = dec.QueryNode(mp.Key);
            if (ap == null)
              Console.WriteLine("[WARNING] Template {0} does not have property {1}!", instance.KeyValue, mp.Key);
            else
              ap.KeyValue = mp.KeyValue;
          }

          // Dictionary.Add throws if the template declares the same property key twice.
          foreach (var prop in dec.Nodes)
            properties.Add(prop.Key, prop.KeyValue);

          var nodes = templateDoc.QueryNode("Instances");

          if (nodes == null)
          {
            Console.WriteLine("[ERROR] Could not find Instances section in scheme template {0}!", instance.KeyValue + ".utx");
            // Both this continue and the one for Links leave the instance node in place,
            // unexpanded.
            continue;
          }

          Refactor.UpdateProcedureBody(nodes, properties);

          // Аналогично с связями у инстанции
          var links = templateDoc.QueryNode("Links");

          if (links == null)
          {
            Console.WriteLine("[ERROR] Could not find Links section in scheme template {0}!", instance.KeyValue + ".utx");
            continue;
          }

          Refactor.UpdateProcedureBody(links, properties);

          // Убираем инстацию у родителя
          instDoc.RemoveNode(instance);

          // Вносим инстанции в модель верхнего уровня
          foreach (var n in links.Nodes)
          {
            var fromNode = n.QueryNode("From");
            var toNode = n.QueryNode("To");

            // An endpoint is prefixed only when it names a node inside this template, so links to
            // outside nodes keep their names. For example, with instance key "Pump1", a From of
            // "Valve" becomes "Pump1.Valve".
            if (fromNode != null)
            {
              if (nodes.QueryNode(fromNode.KeyValue) != null)
                fromNode.KeyValue = instance.Key + "." + fromNode.KeyValue;
            }

            if (toNode != null)
            {
              if (nodes.QueryNode(toNode.KeyValue) != null)
                toNode.KeyValue = instance.Key + "." + toNode.KeyValue;
            }

            // This is a temporary unique-looking key built from the template name, the instance
            // key and the current link count; the renumbering after the loop replaces it.
            n.Key = instance.KeyValue + "_" + instance.Key + "_" + (linksDoc.Nodes.Count + 1);
            linksDoc.AddChildren(n);
          }

          foreach (var n in nodes.Nodes)
          {
            n.Key = instance.Key + "." + n.Key;
            instDoc.AddChildren(n);
          }
        }
      }

      // ReSharper disable once PossibleExceptionInControlFlow
      var counter = 0;
      // Keys are zero-padded to 2 digits, or to 3 when there are more than 99 links. For example,
      // the 7th link becomes "07" with 50 links and "007" with 150.
      var size = 2;
      if (linksDoc.Nodes.Count > 99)
        size = 3;

      foreach (var lnk in linksDoc.Nodes)
      {
        counter++;
        lnk.Key = counter.ToString().PadLeft(size, '0');
      }

      FixParents(instDoc);
      FixParents(linksDoc);
    }

    /// <summary>
    /// Returns true when the handler has a Verify section and at least one of its entries holds a
    /// Raise node (or, if there is no Raise, a Send node) that has a Receive child. Without Verify
    /// the result is false.
    /// </summary>
    private static bool CanRemoveReceiveSections(MetaTextLine handler)
    {
      var vSection = handler.QueryNode("Verify");
      if (vSection == null)
        return false;
      // ReSharper disable once LoopCanBeConvertedToQuery
      foreach (var v in vSection.Nodes)
      {
        var statement = v.QueryNode("Raise") ?? v.QueryNode("Send");
        if (statement != null)
        {
          if (statement.QueryNode("Receive") != null)
            return true;
        }
      }

      return false;
    }

    // Полностью очистить папку
    private static void ClearFolder(string folderName)
    {
      // First tries a recursive delete and ignores any failure. If the folder still exists
      // afterwards, it deletes the files one by one and recurses into each subdirectory before
      // deleting it. After that fallback the top folder itself remains, but it is empty.
      try
      {
        System.IO.Directory.Delete(folderName, true);
      }
      catch (Exception)
      {
        // ignored
      }

      var dir = new System.IO.DirectoryInfo(folderName);

      if (dir.Exists)
      {
        foreach (var fi in dir.GetFiles())
        {
          fi.Delete();
        }

        foreach (var di in dir.GetDirectories())
        {
          ClearFolder(di.FullName);
          di.Delete();
        }
      }
    }

    // Подготовка рабочих директорий
    private static void PrepareTemporaryFolder(string debug, string obj)
    {
      // A failure here is reported as FATAL but does not stop the method; a missing directory is
      // not reported at all.
      try
      {
        if (System.IO.Directory.Exists(debug))
          ClearFolder(debug);
      }
      catch (Exception ex)
      {
        if (!(ex is System.IO.DirectoryNotFoundException))
          Console.WriteLine("[FATAL] {0}", ex.Message);
      }

      // Backslashes are converted to the platform separator only for creation. CreateDirectory
      // makes any missing parents and does nothing if the folder exists.
      System.IO.Directory.CreateDirectory(debug.Replace("\\", Path.DirectorySeparatorChar.ToString()));
      System.IO.Directory.CreateDirectory(obj.Replace("\\", Path.DirectorySeparatorChar.ToString()));
    }

    private static int Main(string[] args)
    {
      // Registering the provider makes code page 1251 available to Encoding.GetEncoding on .NET
      // Core; without it the call on the next lines throws.
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      // Configure console for russian text
      ConsoleExtensions.SetConsoleFont("Lucida Console");
      Console.OutputEncoding = Encoding.GetEncoding(1251);
      Console.WriteLine("[ZALNOVEL] Компилятор HCL [Code Warrior]");
      Console.WriteLine("Версия: " + BuildInfo.BuildId);
      Console.WriteLine("© 2000-2018, Zalnovel Softworks");
      Console.WriteLine();
      Console.WriteLine("Анализ параметров командной строки:");
      // Устанавливаем разбиратель параметров командной строки
      var cmdLine = CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(args);
      if (cmdLine == null)
      {
        Console.WriteLine("[ERROR] Ошибка разбора параметров командной строки");
        CommandLineArgumentsParser.PrintDocumentation<CommandLineArguments>("hcl.exe");
        return 0x70000001;
      }

      return Run(cmdLine);
    }

    /// <summary>
    /// Any code other than Success is reported as an unknown error and mapped to the same value,
    /// 0x70000000, regardless of which code it was.
    /// </summary>
    private static int Fail(ExitCodes code)
    {
      if (code == ExitCodes.Success)
        return 0;
      Console.WriteLine("[ERROR] Неизвестная ошибка");
      return 0x70000000;
    }

    #region Receives

    private class ReceiveSection
    {
      public MetaTextLine Activator { get; set; }

      public List<MetaTextLine> Reaction { get; set; }

      public ReceiveSection()
      {
        Reaction = new List<MetaTextLine>();
      }

      #region Private and protected methods

      /// <summary>
      /// A path such as "Set\X" is split at the first backslash into "Set" and "X". The first
      /// reaction keyed "Set" answers through Select("X"), and that result is returned even if it
      /// is null. When no reaction has that key, or there is no backslash, or the backslash is the
      /// first character, the whole string is compared against the reaction keys instead.
      /// </summary>
      internal MetaTextLine QueryReactionNode(string v)
      {
        var pos = v.IndexOf("\\", StringComparison.Ordinal);
        if (pos > 0)
        {
          var root = v.Substring(0, pos);
          var more = v.Substring(pos + 1);

          foreach (var l in Reaction)
          {
            if (l.Key == root)
              return l.Select(more);
          }
        }

        foreach (var l in Reaction)
        {
          if (l.Key == v)
            return l;
        }

        return null;
      }

      #endregion
    }

    #endregion
  }

  #region Extras

  public static class MetaTextLineExtensions
  {
    /// <summary>
    /// Returns false when the child key is missing; otherwise it compares the child's value to the
    /// given value with ordinal string equality.
    /// </summary>
    public static bool CheckSubKeyValue(this MetaTextLine root, string key, string value)
    {
      var m = root.QueryNode(key);
      if (m == null)
        return false;
      else
        return m.KeyValue == value;
    }
  }

  #endregion

  #region Hierarchy transformation rules

  /// <summary>
  /// Turns the value of a "Raise" node into a child: the key value is emptied and a child keyed
  /// with the pattern's placeholder text is added. The rule always reports a change.
  /// </summary>
  internal class RaiseEventTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      return new MetaTextLine(0, "Raise : ?event");
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      root.KeyValue = "";
      root.AddChildren("?event", "");
      return true;
    }
  }

  internal class RaiseActivatorTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      return new MetaTextLine(0, "Raise : ?activator");
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      root.KeyValue = "";
      root.AddChildren("?activator", "");
      return true;
    }
  }

  /// <summary>
  /// Assigns each variable name a register name by index, reusing an earlier assignment for a
  /// repeated name. "&lt;Self&gt;" is mapped in advance without using up an index.
  /// </summary>
  internal class RegisterDistributor
  {
    private List<string> FRegisterNames = new List<string>();
    private readonly Dictionary<string, string> FVariables = new Dictionary<string, string>();
    private readonly Dictionary<string, string> FTransaction = new Dictionary<string, string>();
    private bool FTransactionOpened = false;
    private int FAssignedStored = 0;

    public int Assigned { get; set; }

    public int MaxUsedRegister { get; set; }
    public int MaxAvailable { get; set; }

    public RegisterDistributor(int version)
    {
      // Version 0 gives 25 names, "$A" to "$Y", since the loop stops before 'Z'. Version 1 gives
      // 64 Cyrillic letters from 'А' to 'я', then those 25 Latin capitals, 26 lowercase letters
      // and 10 digits, 125 in all. Any other version leaves the list empty.
      switch (version)
      {
        case 0:
          for (var c = 'A'; c < 'Z'; c++) FRegisterNames.Add("$" + c);
          break;
        case 1:
          for (var c = 'А'; c <= 'я'; c++) FRegisterNames.Add("$" + c);
          for (var c = 'A'; c < 'Z'; c++) FRegisterNames.Add("$" + c);
          for (var c = 'a'; c <= 'z'; c++) FRegisterNames.Add("$" + c);
          for (var c = '0'; c <= '9'; c++) FRegisterNames.Add("$" + c);
          break;
      }

      FVariables.Add("<Self>", H.Registers.Self);

      MaxAvailable = FRegisterNames.Count;
      Assigned = 0;
    }

    public string GetRegister(int index)
    {
      return FRegisterNames[index];
    }

    public int GetRegisterIndex(string reg)
    {
      return FRegisterNames.IndexOf(reg);
    }

    // Назначает имя переменной индекс
    public string Assign(string variable)
    {
      string result;
      if (FVariables.TryGetValue(variable, out result))
        return result;
      if (FTransaction.TryGetValue(variable, out result))
        return result;
      result = GetRegister(Assigned);
      Assigned++;
      if (FTransactionOpened)
        FTransaction.Add(variable, result);
      else
        FVariables.Add(variable, result);
      MaxUsedRegister = Math.Max(MaxUsedRegister, Assigned);
      return result;
    }

    /// <summary>
    /// Copies both committed and transaction entries. Dictionary.Add throws if the target already
    /// holds one of the names.
    /// </summary>
    public void Export(Dictionary<string, string> target)
    {
      foreach (var v in FVariables)
        target.Add(v.Key, v.Value);
      foreach (var v in FTransaction)
        target.Add(v.Key, v.Value);
    }

    /// <summary>
    /// Names assigned from now on go into the transaction, and the current index is saved so that a
    /// rollback can return to it.
    /// </summary>
    public void OpenTransaction()
    {
      FTransactionOpened = true;
      FAssignedStored = Assigned;
    }

    /// <summary>
    /// Drops every name assigned since OpenTransaction and rewinds the index, so those registers
    /// are handed out again.
    /// </summary>
    public void RollBackTransaction()
    {
      FTransactionOpened = false;
      FTransaction.Clear();
      Assigned = FAssignedStored;
    }
  }

  /// <summary>
  /// Rewrites the node's Value to "Raise" when a Send targets ?activator.TargetId.
  /// </summary>
  internal class SentToTargetTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      return new MetaTextLine(0, "Send : ?activator.TargetId");
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      root.Value = "Raise";
      return true;
    }
  }

  /// <summary>
  /// Same rewrite as SentToTargetTransform, for a Send addressed to "&lt;Self&gt;".
  /// </summary>
  internal class SentSelfTargetTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      return new MetaTextLine(0, "Send : <Self>");
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      root.Value = "Raise";
      return true;
    }
  }

  /// <summary>
  /// Same rewrite, for a Send addressed to the Self register name.
  /// </summary>
  internal class SentSelfRegisterTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      return new MetaTextLine(0, "Send : " + H.Registers.Self);
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      root.Value = "Raise";
      return true;
    }
  }

  internal class TargetPlatform
  {
    public string PlatformName { get; private set; }

    public string Separator { get; private set; }

    /// <summary>
    /// Prefers the ProductVersion entry stored for the machine in root's watermark.utx.
    /// PlatformName is the text after the first space, for example "X Win64" gives "Win64"; with no
    /// space, IndexOf returns -1 and the whole string is kept. A version ending in Win32 or Win64
    /// selects backslash as the separator and anything else selects slash. Without the file, the
    /// machine node or its ProductVersion, the current OS decides, with the name Linux32 or Win32.
    /// </summary>
    public void Detect(string root, string machineName)
    {
      root = root + Path.DirectorySeparatorChar + "watermark.utx";
      if (File.Exists(root))
      {
        var watermark = MetaTextParser.ParseFile(root, Terminator.Instance);
        var machine = watermark?.QueryNode(machineName);
        var productVersionNode = machine?.QueryNode("ProductVersion");
        if (productVersionNode != null)
        {
          var productVersion = MetaText.UnwindString(productVersionNode.KeyValue);

          var pos = productVersion.IndexOf(" ", StringComparison.Ordinal);
          PlatformName = productVersion.Substring(pos + 1).Trim();

          Console.WriteLine(string.Format("Platform: {0}", productVersion));

          if (productVersion.EndsWith("Win32") || productVersion.EndsWith("Win64"))
            LoadWindowsDefaults();
          else
            LoadLinuxDefaults();
          return;
        }
      }

      if (Os.IsLinux)
      {
        PlatformName = "Linux32";
        LoadLinuxDefaults();
      }
      else
      {
        PlatformName = "Win32";
        LoadWindowsDefaults();
      }
    }

    private void LoadLinuxDefaults()
    {
      Console.WriteLine("[AI] Using linux options");
      Separator = "/";
    }

    private void LoadWindowsDefaults()
    {
      Console.WriteLine("[AI] Using windows options");
      Separator = "\\";
    }
  }

  /// <summary>
  /// Matches a handler whose Verify holds entries "0" and "1" bound to the same From, Activator and
  /// Generation variables, with Param False in entry 0 and True in entry 1. Fire looks up the
  /// Activator child next to Reaction2 in entry 1 and calls Clear on it, but only when that child
  /// has exactly one child node.
  /// </summary>
  internal class MinimizeVerificationsTransform : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      var result = new MetaTextLine(0, "<sm-variable(Handler)>: <sm-*>");
      var verify = result.AddChildren("Verify", "");

      var _0 = verify.AddChildren("0", "<sm-variable(From)>");
      var receive01 = _0.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");
      receive01.AddChildren("<sm-variable(Param)>", "False");
      _0.AddChildren("<sm-node(Reaction1)>", "<sm-*>");
      _0.AddChildren("<sm-optional-section(Set)>", "<sm-*>").AddChildren("<sm-collection(c11)>", "");
      _0.AddChildren("<sm-optional-section(Store)>", "<sm-*>").AddChildren("<sm-collection(c12)>", "");

      var _1 = verify.AddChildren("1", "<sm-variable(From)>");
      var receive02 = _1.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");
      receive02.AddChildren("<sm-variable(Param)>", "True");
      _1.AddChildren("<sm-node(Reaction2)>", "<sm-*>");
      _1.AddChildren("<sm-optional-section(Set)>", "<sm-*>").AddChildren("<sm-collection(c21)>", "");
      _1.AddChildren("<sm-optional-section(Store)>", "<sm-*>").AddChildren("<sm-collection(c22)>", "");

      return result;
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      var r2 = match.QueryNamedNode("Reaction2");
      if (r2 == null) return false;
      var a = match.QueryPropertyValue("Activator");
      var act = r2.Parent.QueryNode(a);
      // ReSharper disable once JoinDeclarationAndInitializer
      // ReSharper disable once InvertIf
      // ReSharper disable once PossiblyImpureMethodCallOnReadonlyVariable
      if (act == null) return false;
      if (act.Nodes.Count != 1) return false;
      act.Clear();
      return true;
    }
  }

  /// <summary>
  /// Mirror of MinimizeVerificationsTransform with the Param values swapped: True in entry 0 and
  /// False in entry 1.
  /// </summary>
  internal class MinimizeVerificationsTransformDual : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      var result = new MetaTextLine(0, "<sm-variable(Handler)>: <sm-*>");
      var verify = result.AddChildren("Verify", "");

      var _0 = verify.AddChildren("0", "<sm-variable(From)>");
      var receive01 = _0.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");
      receive01.AddChildren("<sm-variable(Param)>", "True");
      _0.AddChildren("<sm-node(Reaction1)>", "<sm-*>");
      _0.AddChildren("<sm-optional-section(Set)>", "<sm-*>").AddChildren("<sm-collection(c11)>", "");
      _0.AddChildren("<sm-optional-section(Store)>", "<sm-*>").AddChildren("<sm-collection(c12)>", "");

      var _1 = verify.AddChildren("1", "<sm-variable(From)>");
      var receive02 = _1.AddChildren("<sm-variable(Activator)>", "<sm-variable(Generation)>");
      receive02.AddChildren("<sm-variable(Param)>", "False");
      _1.AddChildren("<sm-node(Reaction2)>", "<sm-*>");
      _1.AddChildren("<sm-optional-section(Set)>", "<sm-*>").AddChildren("<sm-collection(c21)>", "");
      _1.AddChildren("<sm-optional-section(Store)>", "<sm-*>").AddChildren("<sm-collection(c22)>", "");

      return result;
    }

    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      var r2 = match.QueryNamedNode("Reaction2");
      if (r2 == null) return false;
      var a = match.QueryPropertyValue("Activator");
      var act = r2.Parent.QueryNode(a);
      // ReSharper disable once JoinDeclarationAndInitializer
      // ReSharper disable once InvertIf
      // ReSharper disable once PossiblyImpureMethodCallOnReadonlyVariable
      if (act == null) return false;
      if (act.Nodes.Count != 1) return false;
      act.Clear();
      return true;
    }
  }

  internal class FixRegisters : StructureTransformationRule
  {
    public override MetaTextLine GetPattern()
    {
      return new MetaTextLine(0, "Send : <sm-*>");
    }

    /// <summary>
    /// Strips the angle brackets from a four-character Send target such as "&lt;$B&gt;", leaving
    /// "$B" (Substring from 1, length 2). Any other value is left unchanged, and the rule reports
    /// no change.
    /// </summary>
    public override bool Fire(MetaTextLine root, StructuralMatchResult match)
    {
      if (root.KeyValue.Length == 4 && root.KeyValue.StartsWith("<$") && root.KeyValue.EndsWith(">"))
      {
        root.KeyValue = root.KeyValue.Substring(1, 2);
        return true;
      }

      return false;
    }
  }

  #endregion
}
