using System.Windows;

namespace SelfCTRL
{
    public partial class App : Application
    {
    }
}
