using System.Windows;
using System.IO.Compression;

namespace HexLauncher;

public partial class App : Application
{

}
