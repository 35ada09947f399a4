// Stand-in for the host imaging program's device SDK: the named arguments the host hands a plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jallavia.Hardware.Device.Utilities
{
  public class CommandArgs
  {
    private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

    /// <summary>
    /// Takes arguments of the form Name=Value.
    /// </summary>
    public CommandArgs(params string[] arguments)
    {
      foreach (var argument in arguments)
      {
        int split = argument.IndexOf('=');
        if (split > 0)
        {
          _values[argument.Substring(0, split)] = argument.Substring(split + 1);
        }
      }
    }

    public T GetValue<T>(string name, T defaultValue)
    {
      if (!_values.TryGetValue(name, out var value))
      {
        return defaultValue;
      }
      return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
  }
}
