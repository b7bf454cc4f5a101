/*
 * Holds one histogram bar: its bin value and the count recorded for it.
 */
using System;

namespace QualaLix.Model
{
    public class HistogramPlotItem
    {
        public HistogramPlotItem(Double bin, int count)
        {
            Bin = bin;
            Count = count;
        }

        public Double Bin { get; set; }
        public int Count { get; set; }
    }
}
