// Stand-in for the host imaging program's device SDK: the base class of its camera plug-ins and the
// host's capture loop.
using System;
using Jallavia.Hardware.Device.Utilities;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
  public abstract class Camera : IDisposable
  {
    private volatile bool _capturing;

    /// <summary>
    /// Set by the host; the plug-in hands each captured frame to it.
    /// </summary>
    public OnFrameCallback OnFrameCallback { get; set; }

    public abstract float FrameRate { get; set; }
    public abstract int ImageWidth { get; }
    public abstract int ImageHeight { get; }
    public abstract string Wavelengths { get; }
    public abstract float MaxSignal { get; }
    public abstract float IntegrationTime { get; set; }
    public abstract float Temperature { get; }
    public abstract DataSize DataSize { get; }
    public abstract Interleave Interleave { get; }
    public abstract string GetName { get; }
    public abstract string GetCameraType { get; }
    public abstract bool Shutter { get; }

    public abstract void Initialize(CommandArgs arguments);
    public abstract void PreCaptureFrames();
    public abstract void CaptureFrame();
    public abstract void PostCaptureFrames();
    public abstract void OpenShutter();
    public abstract void CloseShutter();
    public abstract void Dispose(bool freeManagedObjectsAlso);

    public bool IsCapturing()
    {
      return _capturing;
    }

    public void StopCapture()
    {
      _capturing = false;
    }

    /// <summary>
    /// The host's capture loop. The camera counts as capturing before PreCaptureFrames, so that what
    /// it starts sees a capture under way; it captures frames until StopCapture.
    /// </summary>
    public void StartCapture()
    {
      _capturing = true;
      try
      {
        PreCaptureFrames();
        while (_capturing)
        {
          CaptureFrame();
        }
        PostCaptureFrames();
      }
      finally
      {
        _capturing = false;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
