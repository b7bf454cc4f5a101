/*
 * Holds a rectangular range as minimum and maximum X and Y values.
 */
namespace QualaLix.ViewModel
{
    internal class AnnotationTag
    {
        public double MaxX { get; set; }
        public double MinX { get; set; }
        public double MaxY { get; set; }
        public double MinY { get; set; }
    }
}
