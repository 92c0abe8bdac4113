/*
 * End-to-end tests that start hcl through HclRun on a fresh copy of the examples and check its
 * exit code, console output and the text files it leaves in Debug/obj. They cover a state-machine
 * module in plain, -native and -hnext modes, an HNext library, a scheme, a plain protocol and a
 * module with input errors. One test instead calls PhraseConstructor directly, in process.
 */
using System.IO;
using System.Linq;
using Xunit;
using Zalnovel.Ai;

namespace Hcl.Tests
{
  /// <summary>
  /// One test a job of the README, each running hcl on a copy of examples/Demo.
  /// </summary>
  public class JobTests
  {
    [Fact]
    public void CompilesHandlersModule()
    {
      var run = HclRun.OnExample("machines/Door");

      Assert.Equal(0, run.ExitCode);
      Assert.Contains("Conversion completed.", run.Output);
      Assert.True(File.Exists(run.Package));
      // ObjFile normalises CRLF to LF, so the expected fragments use "\n" and the two-space
      // indentation of the written trees.
      var handlers = run.ObjFile("handlers.utx");
      // Call <Blink> and the Beep.dsl template both end in one Send to the lamp's register
      Assert.Contains("        Lamp.Beep : 1\n          Tone : 440\n        Lamp.Blink : 1\n          Count : 3", handlers);
      // Answer (block and one-line form) becomes a Send to the stored requester
      Assert.Contains("  Ping : 85\n    Send : $D\n      Door.Pong : 1\n        Uptime : $B\n    Store\n      SourceId : $D", handlers);
      Assert.Contains("      Lamp.Off : 1\n      1 : *\n        Button.Close : 1\n        Send : $A", handlers);
      // Raise : ?event keeps its target through RemoveRaise and becomes a re-raise of the event
      Assert.Contains("  Echo : 137\n    Raise\n      ?event\n", handlers);
      var module = run.ObjFile("module.utx");
      // Without -native, the global Brightness is bound to register $B in module.utx;
      // NativeKeepsGlobalsOutOfRegisters checks the opposite.
      Assert.Contains("    Brightness : 80\n      Variable : $B", module);
      Assert.Contains("  Goal : Demo", module);
      Assert.Contains("Handler : CloseDoor", run.ObjFile("Door.utx"));
    }

    [Fact]
    public void NativeKeepsGlobalsOutOfRegisters()
    {
      var run = HclRun.OnExample("machines/Door", "-native");

      Assert.Equal(0, run.ExitCode);
      // With -native, the Send reads <Brightness> directly, and module.utx has no Variable entry.
      Assert.Contains("    Send : <Lamp>\n      Lamp.On : 1\n        Level : <Brightness>", run.ObjFile("handlers.utx"));
      Assert.DoesNotContain("Variable", run.ObjFile("module.utx"));
    }

    [Fact]
    public void GeneratesHNextCode()
    {
      var run = HclRun.OnExample("machines/Door", "-hnext");

      Assert.Equal(0, run.ExitCode);
      var asm = run.ObjFile("handlers.hasm");
      foreach (var handler in new[] { "HlrUnitLoad", "OpenDoor", "CloseDoor", "ReportState", "Ping", "Echo", "Alarm" })
        Assert.Contains("function " + handler + "\n", asm);
      var code = run.ObjFile("code.def");
      // The value listed for OpenDoor in code.def must be the one stored under OpenDoor's step 0
      // in handlers.utx, so the handler table and the generated code agree.
      Assert.Contains("  OpenDoor : 69\n    0 : " + Offset(code, "OpenDoor") + "\n", run.ObjFile("handlers.utx"));
      Assert.Contains("  Options : 1\n    Registers : ", run.ObjFile("Door.utx"));
      Assert.Contains("0 : Lamp.On\n  Generation : 1", run.ObjFile("messages.hdef"));
      var module = run.ObjFile("module.utx");
      Assert.Contains("  Segments\n    Code : #", module);
      Assert.Contains("\n    Data : #", module);
      Assert.Contains("\n    Messages : #", module);
    }

    [Fact]
    public void BuildsLibraryFromHNextSources()
    {
      // A library build writes system.def and math.hlib into the include folder of the copied Demo
      // workspace, not into Debug/obj.
      var run = HclRun.OnExample("libraries/MathLib", "-hnext");

      Assert.Equal(0, run.ExitCode);
      Assert.Contains("function MathLib.Twice", run.ObjFile("math.hasm"));
      var include = Path.Combine(run.Workspace, "include");
      Assert.Contains("MathLib.Twice : ", File.ReadAllText(Path.Combine(include, "system.def")));
      Assert.True(File.Exists(Path.Combine(include, "math.hlib")));
      var module = run.ObjFile("module.utx");
      Assert.Contains("  Segments\n    Code : #", module);
      // The module has segment entries but no CodeBase line.
      Assert.DoesNotContain("CodeBase", module);
    }

    [Fact]
    public void ExpandsSchemeTemplatesAndLinks()
    {
      var run = HclRun.OnExample("schemes/Plant");

      Assert.Equal(0, run.ExitCode);
      var scheme = run.ObjFile("scheme.utx");
      Assert.Contains("      Pump.Motor : Engine\n        Rpm : 20\n      Pump.Sensor : FlowMeter", scheme);
      Assert.Contains("      01 : directed\n        From : Pump.Sensor\n        To : Pump.Motor\n" +
        "      02 : directed\n        To : Valve\n        From : Tank\n        Role : feed", scheme);
      // After template expansion, the PumpUnit instance appears only as its "Pump."-prefixed
      // parts.
      Assert.DoesNotContain("Pump : PumpUnit", scheme);
      Assert.Contains("  Goal : Demo", run.ObjFile("module.utx"));
    }

    [Fact]
    public void CopiesPlainProtocol()
    {
      var run = HclRun.OnExample("protocols/Modbus");

      Assert.Equal(0, run.ExitCode);
      Assert.Contains("ReadCoils : 0x01", run.ObjFile("frames.utx"));
      Assert.Contains("Modbus\n  Properties\n    Address : 1\n  Goal : Demo", run.ObjFile("module.utx"));
      Assert.True(File.Exists(run.Package));
    }

    [Fact]
    public void ReportsInputErrors()
    {
      var run = HclRun.OnExample("machines/Faulty");

      // Several input errors are all reported in one run before the final FATAL line, each with a
      // single [ERROR] prefix.
      Assert.Equal(1, run.ExitCode);
      Assert.Contains("[ERROR] E0020004 Такой обработчик не привязан к переходам Forgotten", run.Output);
      Assert.Contains("[ERROR] E0020003 Такой обработчик не определен Missing", run.Output);
      Assert.Contains("Неизвестная процедура: Vanished", run.Output);
      Assert.DoesNotContain("[ERROR] [ERROR]", run.Output);
      Assert.Contains("[FATAL] Conversion failed.", run.Output);
      // handlers.utx is still written, but without the handler that is not bound to any
      // transition.
      Assert.DoesNotContain("Forgotten", run.ObjFile("handlers.utx"));
    }

    [Fact]
    public void KeepsCollocationsAboveFactor()
    {
      var phrases = new PhraseConstructor();
      phrases.AddText("red car, red car: blue car");
      // With factor 1, only "red car", seen twice, remains; "blue car" occurs once and is dropped.
      phrases.Optimize(1);

      Assert.Equal(new[] { "red car:2" },
        phrases.Collocations.Select(c => c.Text + ":" + c.Count).ToArray());
    }

    private static string Offset(string codeDef, string function)
    {
      // Takes the first line of the form "name : value" and returns the trimmed value; First
      // throws if the function is missing, which fails the test.
      var line = codeDef.Split('\n').First(l => l.StartsWith(function + " : "));
      return line.Substring(function.Length + 3).Trim();
    }
  }
}
