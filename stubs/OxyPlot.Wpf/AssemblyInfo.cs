// Stand-in for OxyPlot.Wpf: the XAML namespace the real package maps its controls to.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
