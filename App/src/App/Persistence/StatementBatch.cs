/*
 * Holds a labelled, ordered list of SQL statement strings and an enabled flag, which starts false.
 */
using System.Collections.Generic;

namespace App.Persistence
{
  public class StatementBatch
  {
    /// <summary>
    /// Returns the live backing list, so callers add statements through it rather than replacing
    /// it.
    /// </summary>
    public List<string> Statements
    {
      get { return _statements; }
    }

    private readonly List<string> _statements = new List<string>();

    public string Label
    {
      get { return _label; }
      set { _label = value; }
    }

    private string _label;

    public bool IsEnabled
    {
      get { return _isEnabled; }
      set { _isEnabled = value; }
    }

    private bool _isEnabled;
  }
}
