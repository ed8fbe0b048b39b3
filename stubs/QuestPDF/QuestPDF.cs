// Stand-in for QuestPDF (not served): only the fluent members FiscalPdfGenerator calls. Each call
// builds a small tree of elements (column, row, padding, alignment, size limits, text, image, line)
// that is measured and drawn on a PdfSharpCore page; a continuous page is as tall as its content.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// The license is only stored and nothing reads it, whereas QuestPDF refuses to generate a
        /// document while no license has been set.
        /// </summary>
        public static LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point, Millimetre }

    public interface IContainer { }

    public interface IDocumentContainer { }

    public sealed class TextStyle
    {
        internal double Size { get; private init; } = 12;
        internal string Color { get; private init; } = "#000000";
        internal bool IsBold { get; private init; }

        public static TextStyle Default { get; } = new();

        public TextStyle FontSize(float size) => new() { Size = size, Color = Color, IsBold = IsBold };
        public TextStyle FontColor(string color) => new() { Size = Size, Color = color, IsBold = IsBold };
        internal TextStyle Bold() => new() { Size = Size, Color = Color, IsBold = true };
    }

    internal static class Units
    {
        public static double Points(float value, Unit unit) => unit == Unit.Millimetre ? value * 72 / 25.4 : value;
    }
}

namespace QuestPDF.Helpers
{
    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";

        public static class Grey
        {
            public const string Darken1 = "#757575";
        }
    }
}

namespace QuestPDF.Elements
{
    internal sealed class Context(XGraphics graphics, TextStyle style)
    {
        public XGraphics Graphics { get; } = graphics;
        public TextStyle Style { get; } = style;
        public XFont Font(TextStyle style) => new("DejaVu Sans", style.Size, style.IsBold ? XFontStyle.Bold : XFontStyle.Regular);
    }

    internal abstract class Element
    {
        public abstract double Height(Context context, double width);
        public virtual double NaturalWidth(Context context, double width) => width;
        public abstract void Draw(Context context, double x, double y, double width, double height);

        /// <summary>
        /// Reads the hex digits as RGB and forces full opacity, so "#RRGGBB" works but an alpha
        /// digit pair or a three-digit short form, which QuestPDF accepts, is not read as one.
        /// </summary>
        internal static XColor Color(string hex) => XColor.FromArgb(Convert.ToInt32(hex.TrimStart('#'), 16) | unchecked((int)0xFF000000));
    }

    /// <summary>The place an element goes; each fluent call fills it and hands on the next one.</summary>
    internal sealed class Slot : Element, IContainer
    {
        public Element? Child { get; private set; }

        public T Put<T>(T element) where T : Element
        {
            Child = element;
            return element;
        }

        public override double Height(Context context, double width) => Child?.Height(context, width) ?? 0;
        public override double NaturalWidth(Context context, double width) => Child?.NaturalWidth(context, width) ?? 0;
        public override void Draw(Context context, double x, double y, double width, double height) => Child?.Draw(context, x, y, width, height);
    }

    internal sealed class Padding(double left, double top, double right, double bottom) : Element
    {
        public Slot Inner { get; } = new();
        public override double Height(Context context, double width) => top + bottom + Inner.Height(context, Math.Max(0, width - left - right));
        public override double NaturalWidth(Context context, double width) => Math.Min(width, left + right + Inner.NaturalWidth(context, Math.Max(0, width - left - right)));
        public override void Draw(Context context, double x, double y, double width, double height)
            => Inner.Draw(context, x + left, y + top, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom));
    }

    internal sealed class Align(double position) : Element
    {
        public Slot Inner { get; } = new();
        public override double Height(Context context, double width) => Inner.Height(context, Inner.NaturalWidth(context, width));
        public override void Draw(Context context, double x, double y, double width, double height)
        {
            double inner = Math.Min(width, Inner.NaturalWidth(context, width));
            Inner.Draw(context, x + (width - inner) * position, y, inner, height);
        }
    }

    internal sealed class Limit(double? maxWidth, double? maxHeight) : Element
    {
        public Slot Inner { get; } = new();
        private double Width(double width) => Math.Min(width, maxWidth ?? width);
        public override double Height(Context context, double width) => Math.Min(Inner.Height(context, Width(width)), maxHeight ?? double.MaxValue);
        public override double NaturalWidth(Context context, double width) => maxWidth is null ? Inner.NaturalWidth(context, width) : Width(width);
        public override void Draw(Context context, double x, double y, double width, double height)
            => Inner.Draw(context, x, y, Width(width), Math.Min(height, maxHeight ?? height));
    }

    internal sealed class Column : Element
    {
        public double Gap { get; set; }
        public List<Slot> Items { get; } = [];
        public override double Height(Context context, double width)
            => Items.Sum(item => item.Height(context, width)) + Gap * Math.Max(0, Items.Count - 1);
        public override void Draw(Context context, double x, double y, double width, double height)
        {
            foreach (Slot item in Items)
            {
                double itemHeight = item.Height(context, width);
                item.Draw(context, x, y, width, itemHeight);
                y += itemHeight + Gap;
            }
        }
    }

    internal sealed class Row : Element
    {
        public List<(Slot Slot, double? Constant, double Relative)> Items { get; } = [];

        private double[] Widths(Context context, double width)
        {
            double[] widths = Items.Select(item => item.Constant ?? (item.Relative > 0 ? 0 : item.Slot.NaturalWidth(context, width))).ToArray();
            double relative = Items.Sum(item => item.Relative);
            double left = Math.Max(0, width - widths.Sum());
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Relative > 0) widths[i] = left * Items[i].Relative / relative;
            return widths;
        }

        public override double Height(Context context, double width)
        {
            double[] widths = Widths(context, width);
            return Items.Select((item, i) => item.Slot.Height(context, widths[i])).DefaultIfEmpty(0).Max();
        }

        public override void Draw(Context context, double x, double y, double width, double height)
        {
            double[] widths = Widths(context, width);
            for (int i = 0; i < Items.Count; i++)
            {
                Items[i].Slot.Draw(context, x, y, widths[i], height);
                x += widths[i];
            }
        }
    }

    internal sealed class Text(string text) : Element
    {
        public Func<TextStyle, TextStyle> Style { get; set; } = style => style;
        public double Position { get; set; }

        private List<string> Lines(Context context, double width, XFont font)
        {
            var lines = new List<string>();
            foreach (string paragraph in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && context.Graphics.MeasureString(candidate, font).Width > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else line = candidate;
                }
                lines.Add(line);
            }
            return lines;
        }

        public override double Height(Context context, double width)
        {
            TextStyle style = Style(context.Style);
            return Lines(context, width, context.Font(style)).Count * style.Size * 1.2;
        }

        public override double NaturalWidth(Context context, double width)
        {
            XFont font = context.Font(Style(context.Style));
            return Math.Min(width, Lines(context, width, font).Max(line => context.Graphics.MeasureString(line, font).Width) + 0.5);
        }

        public override void Draw(Context context, double x, double y, double width, double height)
        {
            TextStyle style = Style(context.Style);
            XFont font = context.Font(style);
            var brush = new XSolidBrush(Color(style.Color));
            foreach (string line in Lines(context, width, font))
            {
                double lineWidth = context.Graphics.MeasureString(line, font).Width;
                context.Graphics.DrawString(line, font, brush, new XRect(x + (width - lineWidth) * Position, y, lineWidth + 1, style.Size * 1.2), XStringFormats.TopLeft);
                y += style.Size * 1.2;
            }
        }
    }

    internal sealed class Picture(byte[] data) : Element
    {
        private readonly XImage image = XImage.FromStream(() => new MemoryStream(data));
        public override double Height(Context context, double width) => width * image.PixelHeight / image.PixelWidth;
        public override void Draw(Context context, double x, double y, double width, double height)
        {
            double scale = Math.Min(width / image.PixelWidth, height / image.PixelHeight);
            double w = image.PixelWidth * scale, h = image.PixelHeight * scale;
            context.Graphics.DrawImage(image, x + (width - w) / 2, y, w, h);
        }
    }

    internal sealed class Line(double thickness) : Element
    {
        public string Color { get; set; } = "#000000";
        public override double Height(Context context, double width) => thickness;
        public override void Draw(Context context, double x, double y, double width, double height)
            => context.Graphics.DrawLine(new XPen(Element.Color(Color), thickness), x, y + thickness / 2, x + width, y + thickness / 2);
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocumentContainer
    {
        internal List<PageDescriptor> Pages { get; } = [];

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public byte[] GeneratePdf()
        {
            using var pdf = new PdfDocument();
            foreach (PageDescriptor descriptor in Pages)
            {
                var measure = new Context(XGraphics.CreateMeasureContext(new XSize(descriptor.Width, 10000), XGraphicsUnit.Point, XPageDirection.Downwards), descriptor.Style);
                double width = descriptor.Width - 2 * descriptor.Spacing;
                double height = descriptor.Body.Height(measure, width);
                PdfPage page = pdf.AddPage();
                page.Width = XUnit.FromPoint(descriptor.Width);
                page.Height = XUnit.FromPoint(Math.Ceiling(height + 2 * descriptor.Spacing));
                using XGraphics graphics = XGraphics.FromPdfPage(page);
                graphics.DrawRectangle(new XSolidBrush(Element.Color(descriptor.Color)), 0, 0, page.Width.Point, page.Height.Point);
                descriptor.Body.Draw(new Context(graphics, descriptor.Style), descriptor.Spacing, descriptor.Spacing, width, height);
            }
            using var output = new MemoryStream();
            pdf.Save(output);
            return output.ToArray();
        }
    }

    public sealed class PageDescriptor
    {
        internal double Width { get; private set; } = 595;
        internal double Spacing { get; private set; }
        internal string Color { get; private set; } = "#FFFFFF";
        internal TextStyle Style { get; private set; } = TextStyle.Default;
        internal Slot Body { get; } = new();

        public void ContinuousSize(float width, Unit unit) => Width = Units.Points(width, unit);
        public void Margin(float value, Unit unit) => Spacing = Units.Points(value, unit);
        public void PageColor(string color) => Color = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
        public IContainer Content() => Body;
    }

    public sealed class ColumnDescriptor
    {
        internal Column Column { get; } = new();
        public void Spacing(float value) => Column.Gap = value;
        public IContainer Item()
        {
            var slot = new Slot();
            Column.Items.Add(slot);
            return slot;
        }
    }

    public sealed class RowDescriptor
    {
        internal Row Row { get; } = new();
        private IContainer Add(double? constant, double relative)
        {
            var slot = new Slot();
            Row.Items.Add((slot, constant, relative));
            return slot;
        }
        public IContainer ConstantItem(float size) => Add(size, 0);
        public IContainer RelativeItem() => Add(null, 1);
        public IContainer AutoItem() => Add(null, 0);
    }

    public sealed class TextBlockDescriptor
    {
        internal TextBlockDescriptor(Elements.Text text) => Text = text;
        private Elements.Text Text { get; }
        private TextBlockDescriptor Style(Func<TextStyle, TextStyle> change)
        {
            Func<TextStyle, TextStyle> before = Text.Style;
            Text.Style = style => change(before(style));
            return this;
        }
        public TextBlockDescriptor Bold() => Style(style => style.Bold());
        public TextBlockDescriptor FontSize(float size) => Style(style => style.FontSize(size));
        public TextBlockDescriptor AlignCenter()
        {
            Text.Position = 0.5;
            return this;
        }
    }

    public sealed class ImageDescriptor
    {
        /// <summary>
        /// FitArea has an empty body because every Picture already keeps its aspect ratio and
        /// scales to fit both the width and any height limit, which is what FitArea asks of
        /// QuestPDF.
        /// </summary>
        public void FitArea() { }
    }

    public sealed class LineDescriptor
    {
        internal LineDescriptor(Line line) => Line = line;
        private Line Line { get; }
        public void LineColor(string color) => Line.Color = color;
    }

    public static class DocumentExtensions
    {
        public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((Document)container).Pages.Add(page);
        }
    }

    public static class ContainerExtensions
    {
        private static Slot Slot(IContainer container) => (Slot)container;

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            Slot(container).Put(column.Column);
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            handler(row);
            Slot(container).Put(row.Row);
        }

        public static IContainer PaddingBottom(this IContainer container, float value) => Slot(container).Put(new Padding(0, 0, 0, value)).Inner;
        public static IContainer PaddingLeft(this IContainer container, float value) => Slot(container).Put(new Padding(value, 0, 0, 0)).Inner;
        public static IContainer PaddingVertical(this IContainer container, float value) => Slot(container).Put(new Padding(0, value, 0, value)).Inner;
        public static IContainer AlignCenter(this IContainer container) => Slot(container).Put(new Align(0.5)).Inner;
        public static IContainer AlignRight(this IContainer container) => Slot(container).Put(new Align(1)).Inner;
        public static IContainer MaxHeight(this IContainer container, float value, Unit unit)
            => Slot(container).Put(new Limit(null, Units.Points(value, unit))).Inner;
        public static IContainer Width(this IContainer container, float value, Unit unit)
            => Slot(container).Put(new Limit(Units.Points(value, unit), null)).Inner;

        public static TextBlockDescriptor Text(this IContainer container, string? text)
            => new(Slot(container).Put(new Elements.Text(text ?? "")));

        public static ImageDescriptor Image(this IContainer container, byte[] data)
        {
            Slot(container).Put(new Picture(data));
            return new ImageDescriptor();
        }

        public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new(Slot(container).Put(new Line(thickness)));
    }
}
