using System.Windows;

namespace SyveZo
{
    public partial class App : Application
    {
    }
}
