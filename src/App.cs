using System.Windows;

namespace HandheldUAVDetectorTool
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
