/*
 * Declares hcl's positional command-line arguments. Three paths are required: the module input
 * folder, the output package file, and the toolchain directory that holds the helper executables.
 * An optional fourth switch, -native or -hnext, selects the code generation mode.
 */
using Zalnovel.Platform;

namespace Zalnovel.Tools.HCL
{
  /// <summary>
  /// hcl.exe &lt;Input&gt; &lt;Output&gt; &lt;CorePath&gt; [-native | -hnext]
  /// </summary>
  public class CommandLineArguments
  {
    #region Properties

    [Argument(0, true, "папка модуля: <рабочая папка>/<Goal>/<группа>/<машина>")]
    public string Input { get; set; }

    [Argument(1, true, "файл пакета, который пишет упаковщик")]
    public string Output { get; set; }

    [Argument(2, true, "путь к упаковщику; рядом с ним лежат hncl.exe, mvmgen.exe, mvmasm.exe, mvmsegm.exe")]
    public string CorePath { get; set; }

    [Argument(3, false, "-native: малая оптимизация (глобальные переменные не распределяются по регистрам по частоте использования); -hnext: генерация кода HNext")]
    public string Native { get; set; }

    #endregion
  }
}
