using System.Windows;

namespace AlviRa
{
    public partial class App : Application
    {
    }
}
