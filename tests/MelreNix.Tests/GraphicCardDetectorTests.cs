using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace MelreNix.Tests
{
    public class GraphicCardDetectorTests
    {
        [Fact]
        public void GpuListLine_GivesDeviceIdAndDetailsByScore_AlsoAbove32767()
        {
            // The constructor shows a CrashDialog when detection fails, which needs WPF, so the list
            // lines are read on a detector made without it.
            object detector = FormatterServices.GetUninitializedObject(typeof(GraphicCardDetector));
            MethodInfo fromString = typeof(GraphicCardDetector).GetMethod("GetGraphicCardFromString", BindingFlags.NonPublic | BindingFlags.Instance);

            var medium = (GraphicCardDetector.GraphicCard)fromString.Invoke(detector, new object[] { "0x1C81, NVIDIA GeForce GTX 1050, 4800" });
            var high = (GraphicCardDetector.GraphicCard)fromString.Invoke(detector, new object[] { "0x2684, NVIDIA GeForce RTX 4090, 38000" });

            Assert.Equal("0x1C81", medium.PNPDeviceID);
            Assert.Equal(MelreNixChanger.Details.MEDIUM, medium.gameDetails);
            Assert.Equal(MelreNixChanger.Details.HIGH, high.gameDetails);
        }
    }
}
