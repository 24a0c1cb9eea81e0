// Stand-in for CQG's API (CQG.Operators.Primitives): the marks an operator adds to the chart. They
// only hold what they are given; the runner prints them.
using System;
using System.Drawing;

namespace CQG.Operators.Primitives
{
    /// <summary>
    /// A bar on the chart: either an offset from the bar being calculated (0 is that bar, -1 the
    /// bar before) or a bar's own time.
    /// </summary>
    public class ChartTime
    {
        public int Offset;
        public DateTime? Time;

        public ChartTime()
        {
        }

        public ChartTime(int offset)
        {
            Offset = offset;
        }

        public ChartTime(DateTime time, int offset, int index)
        {
            Time = time;
            Offset = offset;
        }
    }

    public class ChartPosition
    {
        public ChartTime Time;
        public double Value;

        public ChartPosition(ChartTime time, double value)
        {
            Time = time;
            Value = value;
        }
    }

    public enum SymbolType
    {
        DownTriangle,
        TriangleUp,
        TriangleUpFilled
    }

    public class SymbolPrimitive
    {
        public SymbolType Symbol;
        public ChartPosition Position;
        public Color Color;
        public string Tooltip;

        public SymbolPrimitive(SymbolType symbol, ChartPosition position)
        {
            Symbol = symbol;
            Position = position;
        }
    }

    public class PrimitivePen
    {
        public Color Color;
        public int Style;
        public double Width;

        public PrimitivePen(Color color, int style, double width)
        {
            Color = color;
            Style = style;
            Width = width;
        }
    }

    public class LinePrimitive
    {
        public ChartPosition Point1;
        public ChartPosition Point2;
        public bool EndsInPoint1;
        public bool EndsInPoint2;
        public PrimitivePen Pen;
        public string Tooltip;
    }

    public class TextPrimitive
    {
        public string Text;
        public ChartPosition Position;
        public Color TextColor;
        public double SizeFactorMultiplier;

        public TextPrimitive(string text, ChartPosition position)
        {
            Text = text;
            Position = position;
        }
    }
}
