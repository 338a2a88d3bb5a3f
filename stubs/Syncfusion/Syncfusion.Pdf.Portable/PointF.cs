// Stand-in for Syncfusion.Drawing.PointF: a point on a PDF page, in points from the client area's top-left.
namespace Syncfusion.Drawing
{
    public struct PointF
    {
        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }

        public float Y { get; set; }
    }
}
