using System.Windows;

namespace ValdaBex;

public partial class App : Application
{
}
