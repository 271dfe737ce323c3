// Plays the WPF host's part for the device layer, and nothing more: the shared Modbus master as
// MainWindow holds it, and the message box that PG_411.ReadModbus calls.
namespace PG_411_Configurator
{
    public class MainWindow
    {
        public static Modbus modbus = new Modbus();
    }
}

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK
    }

    public enum MessageBoxImage
    {
        Hand
    }

    public static class MessageBox
    {
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
        }
    }
}
