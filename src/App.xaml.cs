using System.Windows;

namespace DravoTix {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
