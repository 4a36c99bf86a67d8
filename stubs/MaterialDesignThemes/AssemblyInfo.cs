// Stand-in for MaterialDesignThemes.Wpf: maps the library's XAML namespace to the stand-in's
// types, so XAML can use xmlns:materialDesign="http://materialdesigninxaml.net/winfx/xaml/themes".
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
