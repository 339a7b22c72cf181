using System.Windows;

namespace Talmerel;

public partial class App : Application
{
}
