/*
 * Drives one OxyPlot chart. It owns the plot model, its axes, and one line series plus one
 * histogram bar series for every channel picker, and it switches them between date, elapsed-time,
 * point-number and histogram x axes. The series read the caller's sample lists through
 * ItemsSource, RefreshData recomputes histogram bins and x-axis limits from those lists, and
 * KickThePlot makes OxyPlot re-read them and redraw. ReBuildGraph decides which axes and series
 * are attached, and through GetYAxisKey it puts each channel of this graph on the primary or
 * secondary y axis by its measurement units, claiming an empty axis or hiding the channel when
 * both are taken. UpdateAvailableUnits and the y-unit setters keep axis units in step with
 * attachedUnits, and the remaining public methods handle zoom reset, saving, printing and the
 * title dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Win32;
using MvvmHelper;
using Microsoft.Win32.SafeHandles;
using System.Security;
using QualaLix.Model;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Utility;
using QualaLix.View;
using Instrument;
using MvvmDialogs.ViewModels;
using MvvmDialogs;
using static Utility.DebugQueue;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// The sample dictionaries, channel list, dialogs and units collections are the caller's own
    /// objects, kept by reference, so changes made elsewhere show up at the next refresh.
    /// </summary>
    public class GraphViewModel : ObservableObject
    {
        #region Constructor

        /// <summary>
        /// Builds both x axes but attaches only the time axis and the two y axes. It creates a line
        /// series, a bar series and a zeroed bin list for every channel picker, whatever graph that
        /// channel is assigned to. No series is added to the plot here, so data only appears once
        /// ReBuildGraph runs. linesData needs an entry for each channel's PlotNumber, and
        /// PlotNumbers must be distinct, or the lookups and Dictionary.Add calls throw.
        /// </summary>
        public GraphViewModel(GraphSelection graphNumber, Dictionary<Lines, List<TimePlotItem>> linesData, ObservableCollection<ChannelPickerModel> channelPickerControls, List<TimePlotItem> timeData,
                              ObservableCollection<IDialogViewModel> dialogs, ObservableCollection<string> attachedUnits)
        {
            // RefreshXAxisLimits uses the date of this value as the elapsed-time pan floor.
            startTime = DateTime.Now;
            this.timeData = timeData;
            this.graphNumber = graphNumber;
            this.linesData = linesData;
            this.channelPickerControls = channelPickerControls;
            this.dialogs = dialogs;
            this.attachedUnits = attachedUnits;

            string plotTitle = "";
            // Any other GraphSelection value leaves the title empty.
            switch (graphNumber)
            {
                case GraphSelection.Graph1:
                    plotTitle = "Graph 1";
                    break;
                case GraphSelection.Graph2:
                    plotTitle = "Graph 2";
                    break;
            }

            VmPlotModel = new PlotModel { Title = plotTitle, PlotAreaBorderColor = OxyColors.White, IsLegendVisible = false };

            // Setup the X axis
            xAxisNumber = new LinearAxis { Position = AxisPosition.Bottom, Key = "Points", Title = "Points", AxislineColor = OxyColors.White, TicklineColor = OxyColors.White, TitleColor = OxyColors.White, TextColor = OxyColors.White };

            // A single reading of the clock is shared by the view and pan limits. The window runs
            // from 125 seconds before construction to 10 seconds after, and the absolute limits
            // keep panning inside it.
            DateTime now = DateTime.Now;
            xAxisTime = new DateTimeAxis
            {
                StringFormat = "HH:mm:ss",
                MinorGridlineStyle = LineStyle.Dot,
                IntervalType = DateTimeIntervalType.Seconds,
                MinorIntervalType = DateTimeIntervalType.Seconds,
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Dot,
                Position = AxisPosition.Bottom,
                AxislineColor = OxyColors.White,
                TicklineColor = OxyColors.White,
                TitleColor = OxyColors.White,
                TextColor = OxyColors.White,
                Title = "Time",
                Minimum = DateTimeAxis.ToDouble(now.AddSeconds(-125D)),
                Maximum = DateTimeAxis.ToDouble(now.AddSeconds(10D)),
            };
            xAxisTime.AbsoluteMinimum = DateTimeAxis.ToDouble(now.AddSeconds(-125D));
            xAxisTime.AbsoluteMaximum = DateTimeAxis.ToDouble(now.AddSeconds(10D));
            VmPlotModel.Axes.Add(xAxisTime);

            // setup the Y axes
            yAxisMain = new LinearAxis { Key = "yMain", Title = "Primary (Units)", MajorGridlineColor = OxyColors.LightGray, MajorGridlineStyle = LineStyle.Dot, AxislineColor = OxyColors.White, TicklineColor = OxyColors.White, TitleColor = OxyColors.White, TextColor = OxyColors.White };
            yAxisSecondary = new LinearAxis { Key = "ySecondary", Position = AxisPosition.Right, Title = "Secondary (Units)", AxislineColor = OxyColors.White, TicklineColor = OxyColors.White, TitleColor = OxyColors.White, TextColor = OxyColors.White };

            VmPlotModel.Axes.Add(yAxisMain);
            VmPlotModel.Axes.Add(yAxisSecondary);

            // Touch-down is bound to pan/zoom so the chart can also be moved and scaled by touch.
            Controller = new PlotController();
            Controller.BindTouchDown(PlotCommands.PanZoomByTouch);

            linesDictionary = new Dictionary<Lines, LineSeries>();
            histDictionary = new Dictionary<Lines, LinearBarSeries>();
            histData = new Dictionary<Lines, List<HistogramPlotItem>>();

            foreach (ChannelPickerModel chan in channelPickerControls)
            {
                // PlotNumber, cast to Lines, is the key in all three dictionaries, and later
                // lookups in ReBuildGraph and ReBuildHistogram cast the same way.
                Lines thisLine = (Lines)chan.PlotNumber;

                linesDictionary.Add(thisLine, new LineSeries());
                histDictionary.Add(thisLine, new LinearBarSeries());

                List<HistogramPlotItem> dataPoints = new List<HistogramPlotItem>();
                histData.Add(thisLine, dataPoints);

                // These bin items are created once and reused. ResetHistogramData rewrites their
                // positions and counts in place, so the list stays the one the bar series has as
                // ItemsSource.
                for (int bin = 0; bin < histogramBinCount; bin++)
                {
                    histData[thisLine].Add(new HistogramPlotItem(bin, 0));
                }

                // The series reads the caller's list directly, so new samples appear at the next
                // InvalidatePlot(true) without rebinding.
                linesDictionary[thisLine].ItemsSource = linesData[thisLine];
                linesDictionary[thisLine].Title = thisLine.ToString();
                linesDictionary[thisLine].DataFieldX = "X";
                linesDictionary[thisLine].DataFieldY = "Y";
                // This replaces the Lines name set just above, so the tracker's {0} line shows
                // instrument, channel and measurement.
                linesDictionary[thisLine].Title = $"{chan.SelectedInst}: {chan.SelectedChannel}: {chan.SelectedMeasurement}";
                // In OxyPlot tracker strings {0} is the series title, {1}/{2} are the x axis title
                // and value, and {3}/{4} are the y axis title and value; here x prints as a clock
                // time and y with three decimals.
                linesDictionary[thisLine].TrackerFormatString = "{0}\n{1}: {2:HH:mm:ss}\n{3}: {4:0.000}";

                linesDictionary[thisLine].Color = ColorToOxyColor(chan.LineColor);
                linesDictionary[thisLine].MarkerFill = ColorToOxyColor(chan.LineColor);

                // The fill uses alpha 128 of 255, about half opacity, so overlapping histograms
                // stay visible; the outline keeps the channel's own alpha.
                histDictionary[thisLine].FillColor = ColorToOxyColor(chan.LineColor, 128);
                histDictionary[thisLine].StrokeColor = ColorToOxyColor(chan.LineColor);
                histDictionary[thisLine].TrackerFormatString = "{0}\n{1}: {2:E3}\n{3}: {4:0}";
            }

            KickThePlot();
        }
        #endregion

        #region Commands
        //----------------------------------------------------------------------
        // Commands
        //----------------------------------------------------------------------

        public ICommand ResetZoomCommand { get { return new RelayCommand(ResetZoomExecute, CanResetZoomExecute); } }
        /// <summary>
        /// Each property read builds a new RelayCommand, and all four can-execute checks return
        /// true, so these commands are always enabled.
        /// </summary>
        public ICommand SaveGraphAsCommand { get { return new RelayCommand(SaveGraphAsExecute, CanSaveGraphAsExecute); } }
        public ICommand PrintGraphCommand { get { return new RelayCommand(PrintGraphExecute, CanPrintGraphExecute); } }
        public ICommand GraphTitleCommand { get { return new RelayCommand(GraphTitleExecute, CanGraphTitleExecute); } }

        /// <summary>
        /// Event handler callback for Executing the reset zoom command.
        /// </summary>
        private void ResetZoomExecute()
        {
            ResetZoom();
        }

        /// <summary>
        /// Event handler for Determining whether ResetZoomExecute 
        /// was able to execute.
        /// </summary>
        /// <returns></returns>
        private bool CanResetZoomExecute()
        {
            return true;
        }

        private void SaveGraphAsExecute()
        {
            SaveAs();
        }
        private bool CanSaveGraphAsExecute()
        {
            return true;
        }
        private void PrintGraphExecute()
        {
            Print();
        }
        private bool CanPrintGraphExecute()
        {
            return true;
        }
        private void GraphTitleExecute()
        {
            EditGraphTitle();
        }
        private bool CanGraphTitleExecute()
        {
            return true;
        }
        #endregion

        #region properties
        //----------------------------------------------------------------------
        // Properties
        //----------------------------------------------------------------------
        private DateTime startTime;
        /// <summary>
        /// ReBuildGraph reads this value and resets all axes only once it has moved past its
        /// starting value of 1.
        /// </summary>
        public int NextPointNumber
        {
            get { return nextPointNumber; }
            set
            {
                nextPointNumber = value;
            }
        }
        public DateTime StartTime
        {
            get
            {
                return startTime;
            }

            set
            {
                startTime = value;
            }
        }
        public PlotModel VmPlotModel { get; private set; }
        public PlotController Controller { get; private set; }
        #endregion

        #region XY compute

        private LinearAxis yAxisMain;
        private LinearAxis yAxisSecondary;
        private LinearAxis xAxisNumber;
        private DateTimeAxis xAxisTime;

        private int nextPointNumber = 1;
        /// <summary>
        /// Sizes each channel's bin list in the constructor and sets the bin width in
        /// ReBuildHistogram, where 20 bins span min to max in 19 steps.
        /// </summary>
        private int histogramBinCount = 20;
        private XAxisType xAxisType;
        /// <summary>
        /// A new type rebuilds axes and series at once. Assigning the current value does nothing,
        /// so a forced rebuild has to call ReBuildGraph.
        /// </summary>
        public XAxisType XAxisType
        {
            get => xAxisType;
            set
            {
                if (xAxisType != value)
                {                   
                    xAxisType = value;
                    ReBuildGraph();
                    KickThePlot();
                    RaisePropertyChanged("XAxisType");
                }
            }
        }

        private string yAxisMainUnits = "";
        /// <summary>
        /// Retitles the primary axis only while that axis is attached. In histogram mode ' Count'
        /// is appended because the y values are then bin counts. GetYAxisKey and
        /// UpdateAvailableUnits assign through this setter so the title follows the units.
        /// </summary>
        public string YAxisMainUnits
        {
            get => yAxisMainUnits;
            set
            {
                if (yAxisMainUnits != value)
                {
                    yAxisMainUnits = value;
                    if (VmPlotModel.Axes.Contains(yAxisMain))
                    {   
                        yAxisMain.Title = yAxisMainUnits == null ? "" : yAxisMainUnits;   
                        if (xAxisType == XAxisType.Histogram)
                        {
                            yAxisMain.Title += " Count";
                        }
                        KickThePlot();
                    }
                    RaisePropertyChanged("YAxisMainUnits");
                }
            }
        }

        private string yAxisSecondaryUnits = "";
        /// <summary>
        /// Works like YAxisMainUnits for the secondary axis. The attachment test checks the primary
        /// axis; ReBuildGraph attaches and removes both y axes together.
        /// </summary>
        public string YAxisSecondaryUnits
        {
            get => yAxisSecondaryUnits;
            set
            {
                if (yAxisSecondaryUnits != value)
                {
                    yAxisSecondaryUnits = value;
                    if (VmPlotModel.Axes.Contains(yAxisMain))
                    {
                        yAxisSecondary.Title = yAxisSecondaryUnits == null ? "" : yAxisSecondaryUnits;                       
                        if (xAxisType == XAxisType.Histogram)
                        {
                            yAxisSecondary.Title += " Count";
                        }
                        KickThePlot();
                    }
                    RaisePropertyChanged("YAxisSecondaryUnits");
                }
            }
        }

        private GraphSelection graphNumber;
        private Dictionary<Lines, List<TimePlotItem>> linesData;
        private Dictionary<Lines, List<HistogramPlotItem>> histData;
        private ObservableCollection<ChannelPickerModel> channelPickerControls;
        private List<TimePlotItem> timeData;
        private Dictionary<Lines, LineSeries> linesDictionary;
        private Dictionary<Lines, LinearBarSeries> histDictionary;
        /// <summary>
        /// True while histogramXMin/histogramXMax hold no data-based range. The first non-empty
        /// ReBuildHistogram seeds them from that channel's data and later calls only widen them,
        /// until an empty series or empty timeData sets this flag back.
        /// </summary>
        private bool histogramLimitsDefault = true;
        /// <summary>
        /// Histogram x range shared by every channel of this graph and read by RefreshXAxisLimits;
        /// it starts as 0 to 100.
        /// </summary>
        private double histogramXMin;
        private double histogramXMax = 100.0;
        private ObservableCollection<IDialogViewModel> dialogs;

        /// <summary>
        /// InvalidatePlot(true) makes OxyPlot re-read every series' ItemsSource before redrawing,
        /// which is needed because the data lists change in place. The property notification lets
        /// bindings pick up the model.
        /// </summary>
        public void KickThePlot()
        {
            VmPlotModel.InvalidatePlot(true);
            RaisePropertyChanged("VmPlotModel");
        }

        /// <summary>
        /// Lines with no series are skipped, but the plot is still redrawn. ReBuildGraph and
        /// ReBuildHistogram set colours again from chan.LineColor, so a colour given here lasts
        /// only until the next rebuild unless the picker holds the same colour.
        /// </summary>
        public void UpdateLineColor(Lines line, System.Windows.Media.Color color)
        {
            if (linesDictionary.ContainsKey(line))
            {
                linesDictionary[line].Color = ColorToOxyColor(color);
                linesDictionary[line].MarkerFill = ColorToOxyColor(color);
            }
            if (histDictionary.ContainsKey(line))
            {
                histDictionary[line].FillColor = ColorToOxyColor(color, 128);
                histDictionary[line].StrokeColor = ColorToOxyColor(color);
            }
           KickThePlot();
        }

        /// <summary>
        /// With IsLegendVisible set false in the constructor, this title shows chiefly as {0} in
        /// the tracker.
        /// </summary>
        public void UpdateLegendText(Lines line, string legendText)
        {
            if (linesDictionary.ContainsKey(line))
            {
                linesDictionary[line].Title = legendText;
            }
            if (histDictionary.ContainsKey(line))
            {
                histDictionary[line].Title = legendText;
            }
            KickThePlot();
        }

        private ObservableCollection<string> attachedUnits;
        /// <summary>
        /// The caller's list of units that UpdateAvailableUnits checks the axis units against.
        /// </summary>
        public ObservableCollection<string> AttachedUnits
        {
            get => attachedUnits;
        }


        /// <summary>
        /// Rebuilds in order: axis titles, attached axes, series for this graph's channels, then x
        /// limits. The series objects are reused from the dictionaries; only their fields and axis
        /// keys change.
        /// </summary>
        public void ReBuildGraph()
        {
            // Titles are set straight on the axes because the setters skip unchanged units and
            // would not add or drop ' Count' when only the axis type has changed. An empty title
            // stays empty instead of becoming ' Count'.
            yAxisMain.Title = yAxisMainUnits == null ? "" : yAxisMainUnits;
            yAxisSecondary.Title = yAxisSecondaryUnits == null ? "" : yAxisSecondaryUnits;

            if (xAxisType == XAxisType.Histogram)
            {
                if (yAxisMain.Title != "")
                {
                    yAxisMain.Title += " Count";
                }
                if (yAxisSecondary.Title != "")
                {
                    yAxisSecondary.Title += " Count";
                }
            }


            // Make sure the x & y axis is attached 
            VmPlotModel.Axes.Clear();
            // Histogram mode shares the linear axis with point mode. BuildHistogram retitles it
            // 'Bin', and the bar series find it by its 'Points' key.
            switch (xAxisType)
            {
                case XAxisType.Date:
                case XAxisType.ElapsedTime:
                    VmPlotModel.Axes.Add(xAxisTime);
                    break;

                case XAxisType.Histogram:
                case XAxisType.Point:
                    VmPlotModel.Axes.Add(xAxisNumber);
                    break;
            }
            VmPlotModel.Axes.Add(yAxisMain);
            VmPlotModel.Axes.Add(yAxisSecondary);

            // Remove the data series & bring it in line with the Y axis type
            VmPlotModel.Series.Clear();

            // Series cleared above are added back only for channels whose PlotSelection is this
            // graph. A channel that GetYAxisKey hides during this loop is left off.
            foreach (ChannelPickerModel chan in channelPickerControls)
            {
                if (chan.PlotSelection == graphNumber)
                {
                    string dataFieldX = "";

                    // The chosen name is the TimePlotItem member the line series binds its x
                    // values to.
                    switch (xAxisType)
                    {
                        case XAxisType.Date:
                        default:
                            dataFieldX = "Time";
                            break;

                        case XAxisType.ElapsedTime:
                            dataFieldX = "ElapsedTime";
                            break;

                        case XAxisType.Point:
                            dataFieldX = "Point";
                            break;

                        case XAxisType.Histogram:
                            dataFieldX = "Point";    // will be replaced, but it's a place holder
                            break;
                    }

                    List<TimePlotItem> data = linesData[(Lines)chan.PlotNumber];

                    if (xAxisType == XAxisType.Histogram)
                    {
                        BuildHistogram(data, chan);
                    }
                    else
                    {
                        // Restores the point-axis title that BuildHistogram changes to 'Bin'.
                        xAxisNumber.Title = "Points";
                        LineSeries lineSeries = linesDictionary[(Lines)chan.PlotNumber];

                        // Time modes print x as a clock time. Point mode prints the point number
                        // in E3 scientific form and y unformatted.
                        switch (xAxisType)
                        {
                            case XAxisType.Date:
                            case XAxisType.ElapsedTime:
                                linesDictionary[(Lines)chan.PlotNumber].TrackerFormatString = "{0}\n{1}: {2:HH:mm:ss}\n{3}: {4:0.000}";
                                break;

                            case XAxisType.Point:
                            case XAxisType.Histogram:
                                linesDictionary[(Lines)chan.PlotNumber].TrackerFormatString = "{0}\n{1}: {2:E3}\n{3}: {4}";
                                break;
                        }
                        lineSeries.DataFieldX = dataFieldX;
                        // GetYAxisKey can change the axis units and can hide this channel. It
                        // returns an empty key when both axes already have other units, and the
                        // hidden channel is then left off the plot.
                        lineSeries.YAxisKey = GetYAxisKey(chan);

                        lineSeries.Color = ColorToOxyColor(chan.LineColor);
                        if (lineSeries.YAxisKey != "")
                            VmPlotModel.Series.Add(lineSeries);
                    }
                }
            }
            // Limits come after the series, because histogram mode needs the
            // histogramXMin/histogramXMax just updated while the bins were built.
            RefreshXAxisLimits();

            // Once points exist, any pan or zoom is dropped so the axes show the limits just set.
            if (NextPointNumber > 1)
                VmPlotModel.ResetAllAxes();

            KickThePlot();
        }

        /// <summary>
        /// Tries in order: primary units, secondary units, claiming an empty primary, then claiming
        /// an empty secondary. For example, with primary 'V' and secondary empty, a 'V' channel
        /// gets 'yMain', an 'A' channel sets secondary to 'A' and gets 'ySecondary', and a later
        /// 'W' channel is set to Hide and gets an empty key. Claims go through the property
        /// setters, which retitle and redraw. Hiding changes the channel's own PlotSelection, so
        /// the channel stays off this graph later.
        /// </summary>
        private string GetYAxisKey(ChannelPickerModel chan)
        {
            string key = "";
            // Try to set the units if they're empty
            if (YAxisMainUnits == chan.MeasurementNames[chan.SelectedMeasurement])
            {
                key = "yMain";
            }
            else
            {
                if (YAxisSecondaryUnits == chan.MeasurementNames[chan.SelectedMeasurement])
                {
                    key = "ySecondary";
                }
                else
                {
                    // see if we can set the axes units
                    if (YAxisMainUnits == "")
                    {
                        YAxisMainUnits = chan.MeasurementNames[chan.SelectedMeasurement];
                        key = "yMain";
                    }
                    else
                    {
                        if (YAxisSecondaryUnits == "")
                        {
                            YAxisSecondaryUnits = chan.MeasurementNames[chan.SelectedMeasurement];
                            key = "ySecondary";
                        }
                        else
                        {
                            // turn off the graph for this item
                            chan.PlotSelection = GraphSelection.Hide;
                        }
                    }
                }
            }

            return key;
        }
        #endregion

        #region Utilities
        private OxyColor ColorToOxyColor(System.Windows.Media.Color argbColor)
        {
            return OxyColor.FromArgb(argbColor.A, argbColor.R, argbColor.G, argbColor.B);
        }

        /// <summary>
        /// Keeps the RGB but replaces the alpha; callers pass 128 for half-transparent histogram
        /// fills.
        /// </summary>
        private OxyColor ColorToOxyColor(System.Windows.Media.Color argbColor, byte alpha)
        {
            return OxyColor.FromArgb(alpha, argbColor.R, argbColor.G, argbColor.B);
        }

        /// <summary>
        /// Only histogram mode needs work here, since line series read their lists live. Bins are
        /// recounted in place for each channel of this graph, then x limits are recomputed.
        /// Redrawing is left to KickThePlot. Because ReBuildHistogram calls GetYAxisKey, this call
        /// can also claim units or hide a channel.
        /// </summary>
        public void RefreshData()
        {
            // recalculate the histogram data
            if (xAxisType == XAxisType.Histogram)
            {
                foreach (ChannelPickerModel chan in channelPickerControls)
                {
                    if (chan.PlotSelection == graphNumber)
                    {
                        List<TimePlotItem> data = linesData[(Lines)chan.PlotNumber];
                        ReBuildHistogram(data, chan);
                    }
                }
            }
            RefreshXAxisLimits();
        }

        /// <summary>
        /// Used by ReBuildGraph after the series were cleared; RefreshData calls ReBuildHistogram
        /// directly because the series is already attached.
        /// </summary>
        private void BuildHistogram(List<TimePlotItem> data, ChannelPickerModel chan)
        {
            LinearBarSeries histSeries = ReBuildHistogram(data, chan);

            xAxisNumber.Title = "Bin";
            // An empty axis key means the channel was hidden, as for the line series.
            if (histSeries.YAxisKey != "")
                VmPlotModel.Series.Add(histSeries);
        }

        /// <summary>
        /// Bins span this channel's own min..max, while the shared histogramXMin/histogramXMax only
        /// widen and set the axis range. Each call recounts every sample.
        /// </summary>
        private LinearBarSeries ReBuildHistogram(List<TimePlotItem> data, ChannelPickerModel chan)
        {
            // set up the data series for the histograms
            List<HistogramPlotItem> points = histData[(Lines)chan.PlotNumber];
            LinearBarSeries histSeries = histDictionary[(Lines)chan.PlotNumber];

            histDictionary[(Lines)chan.PlotNumber].FillColor = ColorToOxyColor(chan.LineColor, 128);
            histDictionary[(Lines)chan.PlotNumber].StrokeColor = ColorToOxyColor(chan.LineColor);

            histDictionary[(Lines)chan.PlotNumber].TrackerFormatString = "{0}\n{1}: {2:E3}\n{3}: {4}";

            // With no data the bins span 0 to 100 and every count stays zero.
            double min = 0.0;
            double max = 100.0;
            //  now settle down to the actual data
            if (data.Count == 0)
            {
                histogramLimitsDefault = true;
            }
            else
            {
                min = data.Min(p => p.Y);
                max = data.Max(p => p.Y);

                if (histogramLimitsDefault)
                {
                    histogramLimitsDefault = false;
                    histogramXMin = min;
                    histogramXMax = max;
                }
                else
                {
                    if (histogramXMin > min)
                        histogramXMin = min;
                    if (histogramXMax < max)
                        histogramXMax = max;
                }
            }

            // Twenty bins share 19 widths, so the largest value lands in the last bin. For
            // example, min 0 and max 19 give width 1: 19.0 goes to bin 19, and 7.5 truncates to
            // bin 7. When all values are equal the width is 0 and the division below would be 0/0,
            // so width 1 puts every sample in bin 0.
            double binWidth = (max - min) / (histogramBinCount - 1);
            if (binWidth == 0)
                binWidth = 1.0;

            // Counts are zeroed before recounting because the same items are reused across calls.
            ResetHistogramData(points, min, binWidth);

            histSeries.ItemsSource = points;
            histSeries.DataFieldX = "Bin";
            histSeries.DataFieldY = "Count";
            histSeries.XAxisKey = "Points";
            // This can claim an axis or hide the channel, as for line series; an empty key makes
            // BuildHistogram leave the series off.
            histSeries.YAxisKey = GetYAxisKey(chan);
            histSeries.BarWidth = 10;
            histSeries.StrokeThickness = 1;

            foreach (TimePlotItem item in data)
            {
                // Runs from 0 up to histogramBinCount - 1, because min and max come from this same
                // data.
                double bin = (item.Y - min) / binWidth;
                points[(int)bin].Count++;
            }

            return histSeries;
        }

        /// <summary>
        /// The points.Count guard means a shorter list is only partly filled rather than indexed
        /// past its end.
        /// </summary>
        private void ResetHistogramData(List<HistogramPlotItem> points, double min, double binWidth)
        {
            for (int bin = 0; bin < histogramBinCount; bin++)
            {
                if (bin < points.Count)
                {
                    // This value is the lower edge of the bin, min + bin * width, and not its
                    // centre. For example, min 2.0 and width 1.0 put bin 3 at 5.0.
                    double binStart = binWidth * bin + min;

                    points[bin].Bin = binStart;
                    points[bin].Count = 0;
                }
            }
        }

        /// <summary>
        /// Sets the view limits (Minimum/Maximum) and pan limits (AbsoluteMinimum/AbsoluteMaximum)
        /// of the x axis in use. An empty timeData gets fixed starting ranges; otherwise its first
        /// and last items set the time limits.
        /// </summary>
        private void RefreshXAxisLimits()
        {
            // set up reasonable starting limits before we have any actual data
            if (timeData.Count == 0)
            {
                // With no data, the limits below are based on the current time.
                DateTime now = DateTime.Now;
                // Date shows 125 s back to 10 s ahead of now and pans no later than now.
                // ElapsedTime shows midnight of today to 2 minutes later, which HH:mm:ss prints as
                // 00:00:00 to 00:02:00. Point and histogram show 0 to 100, and the histogram range
                // is flagged for reseeding.
                switch (xAxisType)
                {
                    case XAxisType.Date:
                        xAxisTime.Minimum = DateTimeAxis.ToDouble(now.AddSeconds(-125D));
                        xAxisTime.Maximum = DateTimeAxis.ToDouble(now.AddSeconds(10D));
                        xAxisTime.AbsoluteMinimum = DateTimeAxis.ToDouble(now.AddSeconds(-125D));
                        xAxisTime.AbsoluteMaximum = DateTimeAxis.ToDouble(now);
                        break;

                    case XAxisType.ElapsedTime:
                        xAxisTime.Minimum = DateTimeAxis.ToDouble(now.Date);
                        xAxisTime.Maximum = DateTimeAxis.ToDouble(now.Date.AddSeconds(120));
                        xAxisTime.AbsoluteMinimum = DateTimeAxis.ToDouble(now.Date);
                        break;

                    case XAxisType.Point:
                    case XAxisType.Histogram:
                        xAxisNumber.Minimum = 0;
                        xAxisNumber.Maximum = 100;
                        xAxisNumber.AbsoluteMinimum = 0;
                        xAxisNumber.AbsoluteMaximum = 100;
                        histogramLimitsDefault = true;
                        break;
                }
                return;
            }

            // Set the default axis limits
            switch (xAxisType)
            {
                // The view covers the last 120 s up to 5 s past the newest sample. The pan floor
                // is the earlier of 5 s before the first sample and the view start: samples from
                // 10:00:00 to 10:05:00 give 09:59:55, so all data can be reached, while 10:00:00
                // to 10:00:30 gives 09:58:30, the view start.
                case XAxisType.Date:
                    xAxisTime.Minimum = DateTimeAxis.ToDouble(timeData.Last().Time.AddSeconds(-120));
                    xAxisTime.Maximum = DateTimeAxis.ToDouble(timeData.Last().Time.AddSeconds(5));

                    if (timeData.First().Time.AddSeconds(-5) < timeData.Last().Time.AddSeconds(-120))
                    {
                        xAxisTime.AbsoluteMinimum = DateTimeAxis.ToDouble(timeData.First().Time.AddSeconds(-5));
                    }
                    else
                    {
                        xAxisTime.AbsoluteMinimum = DateTimeAxis.ToDouble(timeData.Last().Time.AddSeconds(-120));
                    }
                    xAxisTime.AbsoluteMaximum = DateTimeAxis.ToDouble(timeData.Last().Time.AddSeconds(5));
                    break;

                case XAxisType.ElapsedTime:
                    // Uses the same 120 s/5 s window on elapsed values. When the data is shorter
                    // than the window, the floor drops to midnight of StartTime's date instead of
                    // the view start.
                    xAxisTime.Minimum = DateTimeAxis.ToDouble(timeData.Last().ElapsedTime.AddSeconds(-120));
                    xAxisTime.Maximum = DateTimeAxis.ToDouble(timeData.Last().ElapsedTime.AddSeconds(5));
                    if (timeData.First().ElapsedTime.AddSeconds(-5) < timeData.Last().ElapsedTime.AddSeconds(-120))
                    {
                        xAxisTime.AbsoluteMinimum = DateTimeAxis.ToDouble(timeData.First().ElapsedTime.AddSeconds(-5));
                    }
                    else
                    {
                        xAxisTime.AbsoluteMinimum = DateTimeAxis.ToDouble(StartTime.Date);
                    }
                    xAxisTime.AbsoluteMaximum = DateTimeAxis.ToDouble(timeData.Last().ElapsedTime.AddSeconds(5));
                    break;

                case XAxisType.Point:
                    // Runs from point 1 to the number of time samples; with one sample, both
                    // limits are 1.
                    xAxisNumber.Minimum = 1;
                    xAxisNumber.Maximum = timeData.Count;
                    xAxisNumber.AbsoluteMinimum = 1;
                    xAxisNumber.AbsoluteMaximum = timeData.Count;
                    break;

                case XAxisType.Histogram:
                    // Pads each side by 1% of |histogramXMax|, so XMin 2 and XMax 50 give 1.5 to
                    // 50.5. When histogramXMax is 0 there is no padding.
                    double histGraphOffset = Math.Abs(histogramXMax) * 0.01;
                    xAxisNumber.Minimum = histogramXMin - histGraphOffset;
                    xAxisNumber.AbsoluteMinimum = histogramXMin - histGraphOffset;
                    xAxisNumber.Maximum = histogramXMax + histGraphOffset;
                    xAxisNumber.AbsoluteMaximum = histogramXMax + histGraphOffset;
                    break;
            }
        }
        #endregion

        #region Graphing methods
        //----------------------------------------------------------------------
        // Graphing methods
        //----------------------------------------------------------------------
        public void ResetZoom()
        {
            // Drops pan and zoom back to the axes' set limits.
            VmPlotModel.ResetAllAxes();
            KickThePlot();
        }

        public void SaveAs()
        {
            ViewModelHelpers.saveGraphAsCommonExecute(VmPlotModel, dialogs);
        }

        public void Print()
        {
            ViewModelHelpers.printGraphCommonExecute(VmPlotModel);
        }

        /// <summary>
        /// The title changes only when the dialog's apply callback runs, which can be after this
        /// method has returned, so that callback redraws on its own. The finally block covers only
        /// this method's own path. A failure here is logged and shown as a warning dialog rather
        /// than thrown.
        /// </summary>
        public void EditGraphTitle()
        {
            // Save off the current graph properties
            OxyThickness plotModelPadding = VmPlotModel.Padding;
            OxyColor plotModelTextColor = VmPlotModel.TextColor;
            OxyColor plotModelPlotAreaBorderColor = VmPlotModel.PlotAreaBorderColor;
            bool PlotModelIsLegendVisible = VmPlotModel.IsLegendVisible;
            string plotModelTitle = VmPlotModel.Title;

            try
            {
                TitleSettingViewModel titleWindow = new TitleSettingViewModel(nullTitleIsOK: true)
                {
                    NewTitle = VmPlotModel.Title,

                    OnApply = sender =>
                    {
                        VmPlotModel.Title = sender.NewTitle;
                        KickThePlot();
                        sender.Close();
                    },
                    // when close is hit, let the view model do the close
                    OnCloseRequest = sender =>
                    {
                        sender.Close();
                    }
                };

                titleWindow.Show(dialogs);
            }
            catch (Exception ex)
            {
                DebugQueue.Instance.Add(DiagDebugType.DebugError, DiagSource.Plot, "SetTile", "SetTile failed : " + ex.Message);

                new MessageBoxViewModel("", "")
                {
                    Message = $"Error setting graph title:\n{ex.Message}",
                    Caption = "Failed to set title",
                    Buttons = MessageBoxButton.OK,
                    Image = MessageBoxImage.Warning

                }.Show(dialogs);
            }
            finally
            {
                KickThePlot();
            }
        }
        #endregion

        #region Axis units methods
        /// <summary>
        /// Keeps each axis's units only if they are still listed in attachedUnits, and otherwise
        /// clears them to ''. Re-assigning the same value does nothing in the setter, so only
        /// cleared axes change. A cleared axis is then free for GetYAxisKey to claim at the next
        /// rebuild; this method does not rebuild the series itself.
        /// </summary>
        public void UpdateAvailableUnits()
        {
            // Save off the current y-axis values
            string saveYAxisMainUnits = YAxisMainUnits;
            string saveYAxisSecondaryUnits = YAxisSecondaryUnits;

            // Update the source - This will automatically update the Y Axis Units
            
            if(attachedUnits.Contains(saveYAxisMainUnits))
            {
                YAxisMainUnits = saveYAxisMainUnits;
            }
            else
            {
                YAxisMainUnits = "";
            }
            if (attachedUnits.Contains(saveYAxisSecondaryUnits))
            {
                YAxisSecondaryUnits = saveYAxisSecondaryUnits;
            }
            else
            {
                YAxisSecondaryUnits = "";
            }
        }

        #endregion
    }
}
