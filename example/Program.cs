/*
 * Runs the camera plug-in outside the host. It lists the devices, initializes an InnoSpecCamera
 * from Name=Value arguments and prints the camera's description, then applies an optional frame
 * rate and integration time. It then runs two captures, the first with the shutter open and the
 * second with it closed. FramePrinter is registered as the frame callback before Initialize, and
 * it ends each capture by calling StopCapture once its count reaches Frames, so Reset must run
 * between the two captures. Any exception prints its message and gives exit code 1.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Utilities;

namespace Jallavia.Hardware.InnoSpec.Example
{
  /// <summary>
  /// Does the host's part: creates the camera, describes it and captures with the shutter open, then
  /// closed. Arguments are Name=Value: MissingPixelsFilePath, Frames (a capture, default 3),
  /// FrameRate and IntegrationTime.
  /// </summary>
  public static class Program
  {
    /// <summary>
    /// Counts frames over one capture; _count carries over between OnFrame calls and is cleared
    /// only by Reset.
    /// </summary>
    private class FramePrinter : OnFrameCallback
    {
      private readonly Camera _camera;
      private readonly int _frames;
      private int _count;

      public FramePrinter(Camera camera, int frames)
      {
        _camera = camera;
        _frames = frames;
      }

      public void Reset()
      {
        _count = 0;
      }

      public void OnFrame(DataBuffer buffer, long time, uint frameNumber, int reserved1, int reserved2)
      {
        if (buffer.Data == null)
        {
          Console.WriteLine("  no frame");
        }
        else
        {
          // Reads the bytes as 16-bit pixels in machine byte order, so a 4-byte frame yields two
          // pixels for the minimum and maximum.
          var pixels = MemoryMarshal.Cast<byte, ushort>(buffer.Data).ToArray();
          Console.WriteLine($"  frame {frameNumber} at {new DateTime(time, DateTimeKind.Utc):HH:mm:ss.fff}: {buffer.Data.Length} bytes, pixels {pixels.Min()} to {pixels.Max()}");
        }
        // A null frame counts too. StopCapture only clears the capturing flag, so StartCapture's
        // loop ends after the current CaptureFrame returns. With Frames at 0 or below, the first
        // frame already stops the capture.
        if (++_count >= _frames)
        {
          _camera.StopCapture();
        }
      }
    }

    public static int Main(string[] args)
    {
      var arguments = new CommandArgs(args);
      try
      {
        Console.WriteLine("Devices: " + string.Join(", ", InnoSpecCamera.GetAvailableDevices(arguments)));
        var camera = new InnoSpecCamera();
        var printer = new FramePrinter(camera, arguments.GetValue("Frames", 3));
        camera.OnFrameCallback = printer;
        camera.Initialize(arguments);
        Console.WriteLine($"{camera.GetName} ({camera.GetCameraType})");
        Console.WriteLine($"Image: {camera.ImageWidth} x {camera.ImageHeight}, {camera.DataSize}, {camera.Interleave}, max signal {camera.MaxSignal}");
        Console.WriteLine($"Temperature: {camera.Temperature:F2} K");
        var wavelengths = camera.Wavelengths.Split(';');
        Console.WriteLine($"Wavelengths: {wavelengths.Length}, {wavelengths[0]} to {wavelengths[^1]}");

        // NaN as the default marks an argument that was not given and keeps the camera's own
        // value; a given value is parsed with the invariant culture, so 12.5 reads the same in any
        // locale.
        float frameRate = arguments.GetValue("FrameRate", float.NaN);
        if (!float.IsNaN(frameRate))
        {
          camera.FrameRate = frameRate;
        }
        float integrationTime = arguments.GetValue("IntegrationTime", float.NaN);
        if (!float.IsNaN(integrationTime))
        {
          camera.IntegrationTime = integrationTime;
        }
        Console.WriteLine($"Frame rate: {camera.FrameRate:F2} (maximum {camera.MaximumFrameRate}), integration time {camera.IntegrationTime}");

        camera.OpenShutter();
        Console.WriteLine($"Shutter open: {camera.Shutter}");
        // Blocks on this thread until the printer calls StopCapture from OnFrame.
        camera.StartCapture();
        camera.CloseShutter();
        Console.WriteLine($"Shutter open: {camera.Shutter}");
        // Without this the count is still at Frames from the first capture, and the dark capture
        // would stop after its first frame.
        printer.Reset();
        camera.StartCapture();
        camera.Dispose();
        return 0;
      }
      catch (Exception e)
      {
        Console.Error.WriteLine("Error: " + e.Message);
        return 1;
      }
    }
  }
}
