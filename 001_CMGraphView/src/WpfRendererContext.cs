using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Xps.Packaging;
using System.Printing;
