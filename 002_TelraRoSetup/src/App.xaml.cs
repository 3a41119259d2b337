using System.Windows;

namespace TelraRo.Setup
{
    public partial class App : Application { }
}
