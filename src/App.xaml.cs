using System.Windows;

namespace BaselineSolver
{
    public partial class App : Application
    {
    }
}
