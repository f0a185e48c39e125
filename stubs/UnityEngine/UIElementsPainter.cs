// Stand-in for Unity's UI Toolkit (no Unity on this machine): vector drawing API that draws nothing.
using System;

namespace UnityEngine.UIElements
{
    public enum FillRule { NonZero, OddEven }
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }

    // Keeps its settings so callers can read them back; paths are dropped (the renderer is not rebuilt).
    public class Painter2D : IDisposable
    {
        public Color fillColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color strokeColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public float lineWidth { get; set; } = 1f;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Stroke() { }
        public void Dispose() { }
    }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }
}
