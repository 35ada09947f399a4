using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Utilities;
using Jallavia.Hardware.InnoSpec;
using Xunit;

namespace Jallavia.Hardware.InnoSpec.Tests
{
  // The default stand-in camera: ROI 0 0 640 256, a smile trim of 12 (628 bands), wavelengths
  // 950 + 1.13 i + 1e-4 i^2 - 1e-8 i^3, exposure 10 ms, dead time 2 ms, sensor at 20 degrees C.
  // The tests of this class run one after another, so a test that sets GBFPA_* overlaps none
  // that connects.
  public class InnoSpecCameraTests
  {
    /// <summary>
    /// 640 ROI rows less the smile trim of 12.
    /// </summary>
    private const int Bands = 628;
    private const int SpatialPixels = 256;
    /// <summary>
    /// The value every pixel of a dark frame holds, per the capture test.
    /// </summary>
    private const ushort DarkLevel = 64;

    /// <summary>
    /// Sets the variable in the C library's process environment, where native code reading it will
    /// see it.
    /// </summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);

    /// <summary>
    /// Registers itself as the camera's callback when constructed. A stopAfter of 0 never equals
    /// Count, which is at least 1 after an Add, so such a collector never stops the capture.
    /// </summary>
    private class FrameCollector : OnFrameCallback
    {
      private readonly Camera _camera;
      private readonly int _stopAfter;

      public FrameCollector(Camera camera, int stopAfter)
      {
        _camera = camera;
        _stopAfter = stopAfter;
        camera.OnFrameCallback = this;
      }

      public List<uint> Numbers { get; } = new List<uint>();
      public List<byte[]> Data { get; } = new List<byte[]>();

      public void OnFrame(DataBuffer buffer, long time, uint frameNumber, int reserved1, int reserved2)
      {
        Numbers.Add(frameNumber);
        Data.Add(buffer.Data);
        if (Numbers.Count == _stopAfter)
        {
          _camera.StopCapture();
        }
      }
    }

    private static InnoSpecCamera Connect(params string[] arguments)
    {
      var camera = new InnoSpecCamera();
      camera.Initialize(new CommandArgs(arguments));
      return camera;
    }

    private static ushort[] Pixels(byte[] data)
    {
      return MemoryMarshal.Cast<byte, ushort>(data).ToArray();
    }

    [Fact]
    public void ListsTheRedEye()
    {
      Assert.Equal(new[] { "RedEye" }, InnoSpecCamera.GetAvailableDevices(new CommandArgs()));
    }

    [Fact]
    public void ConnectsWithAMissingPixelsFileAndDescribesTheCamera()
    {
      // Points at the test assembly itself, a file that exists, so loading the missing pixels file
      // does not fail on a missing path.
      using var camera = Connect("MissingPixelsFilePath=" + typeof(InnoSpecCameraTests).Assembly.Location);
      Assert.Equal(SpatialPixels, camera.ImageWidth);
      Assert.Equal(Bands, camera.ImageHeight);
      Assert.Equal("INNO-SPEC RedEye (Legacy)", camera.GetName);
      Assert.Equal(typeof(InnoSpecCamera).FullName, camera.GetCameraType);
      Assert.Equal(16383f, camera.MaxSignal);
      Assert.Equal(DataSize.UnsignedInteger16, camera.DataSize);
      Assert.Equal(Interleave.BandIntEleaved, camera.Interleave);
    }

    [Fact]
    public void ListsOneWavelengthABand()
    {
      using var camera = Connect();
      var wavelengths = camera.Wavelengths.Split(';');
      Assert.Equal(Bands, wavelengths.Length);
      Assert.Equal("950.0", wavelengths[0]);
      // Band 627: 950 + 708.51 + 39.3129 - 2.4649 = 1695.358, shown with one decimal.
      Assert.Equal("1695.4", wavelengths[Bands - 1]);
    }

    [Fact]
    public void FrameRateIsTheLowerOfTheDesiredAndTheCameraRate()
    {
      using var camera = Connect();
      camera.FrameRate = 25;
      Assert.Equal(25, camera.FrameRate, 3);
      camera.FrameRate = 100;
      // Exposure 10 ms plus dead time 2 ms gives a 12 ms period, so 100 is capped at 83.333, while
      // MaximumFrameRate reports 84.
      Assert.Equal(1000.0 / 12, camera.FrameRate, 3);
      Assert.Equal(84, camera.MaximumFrameRate);
    }

    [Fact]
    public void SetsTheIntegrationTime()
    {
      using var camera = Connect();
      // The 10 ms exposure read in microseconds.
      Assert.Equal(10000, camera.IntegrationTime, 3);
      camera.IntegrationTime = 5000;
      Assert.Equal(5000, camera.IntegrationTime, 3);
    }

    [Fact]
    public void ReadsTheTemperatureInKelvin()
    {
      using var camera = Connect();
      // 20 degrees C plus 273.15.
      Assert.Equal(293.15, camera.Temperature, 3);
    }

    [Fact]
    public void OpensAndClosesTheShutter()
    {
      using var camera = Connect();
      camera.OpenShutter();
      Assert.True(camera.Shutter);
      camera.CloseShutter();
      Assert.False(camera.Shutter);
    }

    [Fact]
    public void CapturesFramesUntilStoppedAndDarkFramesWithTheShutterClosed()
    {
      using var camera = Connect();
      var frames = new FrameCollector(camera, 3);
      camera.OpenShutter();
      camera.StartCapture();
      Assert.Equal(3, frames.Numbers.Count);
      Assert.True(frames.Numbers[0] < frames.Numbers[1] && frames.Numbers[1] < frames.Numbers[2]);
      // 628 bands times 256 pixels times 2 bytes gives 321536 bytes per frame.
      Assert.All(frames.Data, data => Assert.Equal(Bands * SpatialPixels * 2, data.Length));
      Assert.True(Pixels(frames.Data[2]).Min() > DarkLevel);

      camera.CloseShutter();
      frames = new FrameCollector(camera, 3);
      camera.StartCapture();
      Assert.True(Pixels(frames.Data[2]).All(pixel => pixel == DarkLevel));
    }

    [Fact]
    public void DisposeStopsStreamingAndDisconnects()
    {
      // No using here, because a second Dispose is expected to throw.
      var camera = Connect();
      // Starts streaming directly without StartCapture, so Dispose itself must stop it.
      camera.PreCaptureFrames();
      camera.Dispose();
      Assert.Throws<CameraException>(() => camera.IntegrationTime);
      Assert.Throws<CameraException>(() => camera.Dispose());
    }

    [Fact]
    public void NoSmileCoefficientsNoTrim()
    {
      setenv("GBFPA_SC", "", 1);
      try
      {
        using var camera = Connect();
        // An empty coefficient list means no trim, so every one of the 640 ROI rows stays a band.
        Assert.Equal(640, camera.ImageHeight);
      }
      finally
      {
        unsetenv("GBFPA_SC");
      }
    }

    [Fact]
    public void WatchdogStopsACaptureWhoseFramesStalled()
    {
      setenv("GBFPA_FRAMES", "2", 1);
      try
      {
        using var camera = Connect();
        // Never stops the capture, so only the camera's watchdog can end it; running it on a task
        // lets Wait fail instead of hanging.
        var frames = new FrameCollector(camera, 0);
        var capture = Task.Run(camera.StartCapture);
        Assert.True(capture.Wait(TimeSpan.FromSeconds(15)));
        // Distinct allows a frame number to be delivered more than once while frames stall.
        Assert.Equal(new uint[] { 1, 2 }, frames.Numbers.Distinct());
      }
      finally
      {
        unsetenv("GBFPA_FRAMES");
      }
    }

    [Fact]
    public void MissingPixelsFileThatIsNotThereFailsInitialize()
    {
      var camera = new InnoSpecCamera();
      // Keeps any finalizer from running later for a camera whose Initialize throws.
      GC.SuppressFinalize(camera);
      Assert.Throws<CameraException>(() => camera.Initialize(new CommandArgs("MissingPixelsFilePath=/nonexistent/missing.mp")));
    }

    [Fact]
    public void IntegrationTimeOutsideTheLimitsIsRefused()
    {
      using var camera = Connect();
      Assert.Throws<CameraException>(() => camera.IntegrationTime = 0);
      // A refused value leaves the previous 10000 in place.
      Assert.Equal(10000, camera.IntegrationTime, 3);
    }

    [Fact]
    public void PreCaptureFramesWhileStreamingFails()
    {
      using var camera = Connect();
      camera.PreCaptureFrames();
      // The first call left the camera streaming.
      Assert.Throws<CameraException>(() => camera.PreCaptureFrames());
    }
  }
}
