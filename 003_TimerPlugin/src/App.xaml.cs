using System.Windows;

namespace Timer_Plugin
{
    public partial class App : Application
    {
    }
}
