using System.Windows;

namespace CydaRio
{
    public partial class App : Application
    {
    }
}
