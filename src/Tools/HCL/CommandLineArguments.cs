namespace Zalnovel.Tools.HCL
{
  // SKELETON: replaced by the real implementation
  public class CommandLineArguments
  {
    public string Input { get; set; }
    public string Output { get; set; }
    public string CorePath { get; set; }
    public string Native { get; set; }
  }
}
