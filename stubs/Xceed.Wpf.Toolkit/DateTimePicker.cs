// Stand-in for the DateTimePicker of Extended.Wpf.Toolkit (Xceed.Wpf.Toolkit), which no package
// registry here serves. Only what the program uses: a box in which a date and a time are typed,
// its Text holding them (Archive.ReadOnDate reads it with Convert.ToDateTime).
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Поле ввода даты и времени
    /// </summary>
    public class DateTimePicker : TextBox
    {
    }
}
