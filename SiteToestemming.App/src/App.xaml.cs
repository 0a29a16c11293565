using System.Windows;

namespace SiteToestemming.App;

public partial class App : Application
{
}
