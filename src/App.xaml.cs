using System.Windows;

namespace PG_411_Configurator
{
    public partial class App : System.Windows.Application
    {
    }
}
