using Jallavia.Hardware.Device.Utilities;
using Jallavia.Hardware.InnoSpec;
using Xunit;

namespace Jallavia.Hardware.InnoSpec.Tests
{
  public class InnoSpecCameraTests
  {
    [Fact]
    public void ListsTheRedEye()
    {
      Assert.Equal(new[] { "RedEye" }, InnoSpecCamera.GetAvailableDevices(new CommandArgs()));
    }
  }
}
