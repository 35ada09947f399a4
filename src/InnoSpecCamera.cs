/*
 * Adapts a camera driven through a Wrapper object to the Camera base class. Frame rate, exposure,
 * temperature, shutter and capture calls are forwarded to the wrapper, while a few properties
 * return fixed values. Initialize must run first, since it sets up the wrapper and builds the
 * wavelength list from the wrapper's calibration coefficients.
 */
using System.Text;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Utilities;

namespace Jallavia.Hardware.InnoSpec
{
  /// <summary>
  /// Camera to be used with BreezeDevicePD4I.
  /// </summary>
  public class InnoSpecCamera : Camera
  {
    private readonly Wrapper _wrapper;
    /// <summary>
    /// Semicolon-separated band wavelengths, which stay null until Initialize runs.
    /// </summary>
    private string _wavelengths;

    /// <summary>
    /// Initializes a new instance of the <see cref="InnoSpecCamera"/> Camera.
    /// </summary>
    public InnoSpecCamera()
    {
      _wrapper = new Wrapper(this);
    }

    ~InnoSpecCamera()
    {
      Dispose(false);
    }

    public static string[] GetAvailableDevices(CommandArgs arguments)
    {
      return new[] { "RedEye" };
    }

    public override float FrameRate
    {
      get { return _wrapper.GetFrameRate(); }
      set { _wrapper.SetFrameRate(value); }
    }

    public override int ImageWidth
    {
      get { return _wrapper.FrameHeight; }
    }

    public override int ImageHeight
    {
      get { return _wrapper.FrameWidth; }
    }

    public override string Wavelengths
    {
      get { return _wavelengths; }
    }

    public override float MaxSignal
    {
      get { return 16383f; }
    }

    public override float IntegrationTime
    {
      // The wrapper's exposure value is multiplied by 1000 here and divided by 1000 in the setter,
      // so reading and writing use the same scale.
      get { return (float)(_wrapper.GetExposureTime() * 1000d); }
      set { _wrapper.SetExposureTime(value / 1000d); }
    }

    public int MaximumFrameRate
    {
      // Rounds a fractional rate up to a whole number: 29.2 becomes 30.199999 and truncates to 30,
      // while exactly 30.0 stays 30.
      get { return (int)(_wrapper.GetCameraFrameRate() + 0.999999f); }
    }

    public override float Temperature
    {
      get { return _wrapper.GetSensorTemperature(); }
    }

    public override DataSize DataSize
    {
      get { return DataSize.UnsignedInteger16; }
    }

    public override Interleave Interleave
    {
      get { return Interleave.BandIntEleaved; }
    }

    public override string GetName
    {
      get { return "INNO-SPEC RedEye (Legacy)"; }
    }

    public override string GetCameraType
    {
      get { return GetType().ToString(); }
    }

    public override void PreCaptureFrames()
    {
      _wrapper.PreCaptureFrames();
    }

    public override void CaptureFrame()
    {
      // Frames reach the caller through OnFrameCallback, which is handed to the wrapper, rather
      // than through a return value.
      _wrapper.CaptureFrame(OnFrameCallback);
    }

    public override void PostCaptureFrames()
    {
      _wrapper.PostCaptureFrames();
    }

    public override void Dispose(bool freeManagedObjectsAlso)
    {
      _wrapper.Dispose();
    }

    public override void Initialize(CommandArgs arguments)
    {
      // The path is optional, and a missing argument passes null to Init.
      string missingPixelsFile = arguments.GetValue("MissingPixelsFilePath", (string)null);
      _wrapper.Init(missingPixelsFile);
      // This read comes after Init so the coefficients and frame size are already loaded.
      var coeffs = _wrapper.WavelengthCoefficients;
      float coefA = coeffs[0];
      float coefB = coeffs[1];
      float coefC = coeffs[2];
      float coefD = coeffs[3];
      // One wavelength is produced for each index up to ImageHeight.
      int count = ImageHeight;
      var sb = new StringBuilder();
      for (int i = 0; i < count; i++)
      {
        if (i > 0) sb.Append(';');
        // Evaluates a cubic polynomial in the band index and formats it to one decimal place. With
        // coefficients 400, 2, 0 and 0, the list begins 400.0;402.0;404.0.
        sb.Append($"{coefA + coefB * i + coefC * i* i + coefD * i* i* i:F1}");
      }
      _wavelengths = sb.ToString();
    }

    /// <summary>
    ///   Gets whether the shutter is open
    /// </summary>
    public override bool Shutter => _wrapper.IsShutterOpen;

    public override void CloseShutter()
    {
      _wrapper.CloseShutter();
    }

    public override void OpenShutter()
    {
      _wrapper.OpenShutter();
    }
  }
}
