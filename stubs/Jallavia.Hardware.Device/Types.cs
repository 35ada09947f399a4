// Stand-in for the host imaging program's device SDK: the types a camera plug-in hands frames and
// errors to the host with.
using System;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
  public interface OnFrameCallback
  {
    /// <summary>
    /// Receives one frame: its bytes, its time in UTC ticks and its number. The plug-in passes 0
    /// for the last two values.
    /// </summary>
    void OnFrame(DataBuffer buffer, long time, uint frameNumber, int reserved1, int reserved2);
  }

  public class DataBuffer
  {
    public DataBuffer(ref byte[] data)
    {
      Data = data;
    }

    /// <summary>
    /// The frame's bytes; null when no frame came.
    /// </summary>
    public byte[] Data { get; }
  }

  public class CameraException : Exception
  {
    public CameraException(string message) : base(message)
    {
    }
  }

  public enum DataSize
  {
    UnsignedInteger16
  }

  public enum Interleave
  {
    BandIntEleaved
  }
}
