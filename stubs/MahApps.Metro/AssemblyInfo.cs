// Stand-in for MahApps.Metro, written from what this program's code calls, not the real library.

using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
