using System;

namespace Zalnovel.Platform
{
  /// <summary>
  /// Marks a string property as a positional command-line argument for
  /// <see cref="CommandLineArgumentsParser"/>.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class ArgumentAttribute : Attribute
  {
    #region Constructors

    public ArgumentAttribute(int position, bool required, string description)
    {
      Position = position;
      Required = required;
      Description = description;
    }

    #endregion

    #region Properties

    /// <summary>Zero-based position on the command line.</summary>
    public int Position { get; }

    /// <summary>A missing required argument makes the parse fail.</summary>
    public bool Required { get; }

    /// <summary>Text shown by PrintDocumentation.</summary>
    public string Description { get; }

    #endregion
  }
}
