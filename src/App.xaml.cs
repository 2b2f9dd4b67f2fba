using System.Windows;

namespace CYRARIX
{
    public partial class App : Application
    {
    }
}
