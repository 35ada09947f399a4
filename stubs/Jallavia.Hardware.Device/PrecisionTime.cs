// Stand-in for the host imaging program's device SDK: its clock.
using System;

namespace Jallavia.Hardware.Device.Diagnostic
{
  public static class PrecisionTime
  {
    public static long UtcTicks
    {
      get { return DateTime.UtcNow.Ticks; }
    }
  }
}
