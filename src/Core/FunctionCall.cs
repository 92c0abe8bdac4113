using System.Collections.Generic;

namespace Zalnovel.Core
{
  /// <summary>
  /// A lambda "&lt;Function:arg1,arg2&gt;" split by H.ParseFunctionCall. Arguments hold the raw
  /// argument texts and are never null.
  /// </summary>
  public class FunctionCall
  {
    #region Properties

    public string Function { get; set; }

    public IList<string> Arguments { get; set; }

    #endregion
  }
}
