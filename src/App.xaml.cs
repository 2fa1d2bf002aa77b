using System.Windows;

namespace MSPrint
{
    public partial class App : Application
    {
    }
}
