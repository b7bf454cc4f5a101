// TEMPORARY placeholder so `using OxyPlot.Wpf;` (GraphViewModel.cs) compiles; the views helper removes this file.
namespace OxyPlot.Wpf
{
    internal static class _Placeholder { }
}
