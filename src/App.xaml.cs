using System.Windows;

namespace ChaosInstaller {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
