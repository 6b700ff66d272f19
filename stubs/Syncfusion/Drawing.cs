// Stands in for Syncfusion.Drawing (Syncfusion is not served here): the plain geometry types
// that the PDF calls take.
namespace Syncfusion.Drawing;

public readonly record struct PointF(float X, float Y);

public readonly record struct SizeF(float Width, float Height);

public readonly record struct RectangleF(float X, float Y, float Width, float Height);
