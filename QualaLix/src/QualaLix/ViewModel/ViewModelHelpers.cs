using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MvvmDialogs.ViewModels;
using OxyPlot;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Save and print for the logging graphs and the sequence graphs. Both draw the plot as a PNG
    /// image with OxyPlot's SkiaSharp exporter.
    /// </summary>
    public static class ViewModelHelpers
    {
        /// <summary>
        /// Asks for a file name and saves the plot there as a PNG image.
        /// </summary>
        /// <param name="plotModel">The plot to save.</param>
        /// <param name="dialogs">The dialog collection that shows the save dialog.</param>
        public static void saveGraphAsCommonExecute(PlotModel plotModel, ObservableCollection<IDialogViewModel> dialogs)
        {
            var save = new SaveFileDialogViewModel
            {
                Title = "Save graph as ...",
                Filter = "PNG image (.png)|*.png",
                DefaultExt = ".png",
                FileName = string.Format("{0}_Graph.png", DateTime.Now.ToString("yyyyMMdd_HHmmss"))
            };

            if (save.Show(dialogs))
            {
                using (FileStream stream = File.Create(save.FileName))
                {
                    ExportPng(plotModel, stream);
                }
            }
        }

        /// <summary>
        /// Asks for a printer and prints the plot, scaled to fit the printable area.
        /// </summary>
        /// <param name="plotModel">The plot to print.</param>
        public static void printGraphCommonExecute(PlotModel plotModel)
        {
            PrintDialog printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                BitmapImage bitmap = new BitmapImage();
                using (MemoryStream stream = new MemoryStream())
                {
                    ExportPng(plotModel, stream);
                    stream.Position = 0;
                    bitmap.BeginInit();
                    // OnLoad reads the whole image now, so the stream can be closed.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                }

                Image image = new Image { Source = bitmap, Stretch = Stretch.Uniform };
                Size pageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
                image.Measure(pageSize);
                image.Arrange(new Rect(pageSize));
                printDialog.PrintVisual(image, plotModel.Title ?? "");
            }
        }

        /// <summary>
        /// Writes the plot as a PNG image at the size it was last drawn on screen (the exporter's
        /// own size if it has not been drawn yet). The plots draw white text and axes for the dark
        /// window, so a plot without a background of its own gets a black one in the image.
        /// </summary>
        private static void ExportPng(PlotModel plotModel, Stream stream)
        {
            var exporter = new OxyPlot.SkiaSharp.PngExporter();
            if (plotModel.Width > 0 && plotModel.Height > 0)
            {
                exporter.Width = (int)plotModel.Width;
                exporter.Height = (int)plotModel.Height;
            }
            OxyColor background = plotModel.Background;
            if (background.IsUndefined())
            {
                plotModel.Background = OxyColors.Black;
            }
            try
            {
                exporter.Export(plotModel, stream);
            }
            finally
            {
                plotModel.Background = background;
            }
        }
    }
}
