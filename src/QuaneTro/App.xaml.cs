using System.Windows;

namespace QuaneTro {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
    }
}
