// Stand-in for PowerPoint's automation interface, with only the members that OfficeExport uses.
// A presentation is read from and saved to one plain JSON file:
// {"layouts": [{"name", "shapes"}], "slides": [{"layout", "footer", "shapes"}]}.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpPlaceholderType
    {
        ppPlaceholderTitle,
        ppPlaceholderBody,
        ppPlaceholderChart,
        ppPlaceholderTable
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsDefault
    }

    public class Application
    {
        /// <summary>
        /// What TextRange.Copy() put on the clipboard: text, font size and spans.
        /// </summary>
        internal static TextRange Clipboard;

        public Presentations Presentations { get; } = new Presentations();

        /// <summary>
        /// Empty here, whereas PowerPoint's Quit closes the application.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Presentations
    {
        internal static readonly JsonSerializerSettings Format = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
        {
            return JsonConvert.DeserializeObject<Presentation>(File.ReadAllText(FileName), Format);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Presentation
    {
        [JsonProperty("layouts")]
        private List<CustomLayout> layouts = new List<CustomLayout>();
        [JsonProperty("slides")]
        private List<Slide> slides = new List<Slide>();

        public Slides Slides
        {
            get { return new Slides(slides); }
        }

        public Master SlideMaster
        {
            get { return new Master(layouts); }
        }

        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            File.WriteAllText(FileName, JsonConvert.SerializeObject(this, Presentations.Format));
        }

        public void Close()
        {
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            foreach (Slide slide in slides)
            {
                slide.owner = slides;
            }
        }
    }

    /// <summary>
    /// A collection indexed from 1, as PowerPoint's collections are.
    /// </summary>
    public abstract class OneBasedList<T> : IEnumerable<T>
    {
        internal readonly List<T> items;

        internal OneBasedList(List<T> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public T this[int Index]
        {
            get { return items[Index - 1]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Master
    {
        internal Master(List<CustomLayout> layouts)
        {
            CustomLayouts = new CustomLayouts(layouts);
        }

        public CustomLayouts CustomLayouts { get; }
    }

    public class CustomLayouts : OneBasedList<CustomLayout>
    {
        internal CustomLayouts(List<CustomLayout> items) : base(items)
        {
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class CustomLayout
    {
        [JsonProperty("shapes")]
        private List<Shape> shapes = new List<Shape>();

        [JsonProperty("name")]
        public string Name { get; set; }

        public Shapes Shapes
        {
            get { return new Shapes(shapes); }
        }
    }

    public class Slides : OneBasedList<Slide>
    {
        internal Slides(List<Slide> items) : base(items)
        {
        }

        public Slide _Index(int Index)
        {
            return this[Index];
        }

        /// <summary>
        /// Inserts at the 1-based Index a slide holding an empty copy of each of the layout's
        /// placeholders.
        /// </summary>
        public Slide AddSlide(int Index, CustomLayout pCustomLayout)
        {
            Slide slide = new Slide { layout = pCustomLayout.Name, owner = items };
            foreach (Shape shape in pCustomLayout.Shapes.Where(shape => shape.placeholder != null))
            {
                slide.shapes.Add(shape.CopyPlaceholder());
            }
            items.Insert(Index - 1, slide);
            return slide;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Slide
    {
        internal List<Slide> owner;
        [JsonProperty("layout")]
        internal string layout;
        [JsonProperty("shapes")]
        internal List<Shape> shapes = new List<Shape>();

        public HeadersFooters HeadersFooters { get; } = new HeadersFooters();

        public Shapes Shapes
        {
            get { return new Shapes(shapes); }
        }

        [JsonProperty("footer")]
        private bool footer
        {
            get { return HeadersFooters.Footer.Visible == MsoTriState.msoTrue; }
            set { HeadersFooters.Footer.Visible = value ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
        }

        public void Delete()
        {
            owner.Remove(this);
        }
    }

    public class HeadersFooters
    {
        public HeaderFooter Footer { get; } = new HeaderFooter();
    }

    public class HeaderFooter
    {
        public MsoTriState Visible { get; set; }
    }

    public class Shapes : OneBasedList<Shape>
    {
        internal Shapes(List<Shape> items) : base(items)
        {
        }

        /// <summary>
        /// The chart gets a fixed 40, 100, 720 by 405 points. PowerPoint's AddChart2 also takes
        /// style, position and size arguments, which this stub does not have.
        /// </summary>
        public Shape AddChart2(XlChartType chartType)
        {
            return Add(new Shape { Type = MsoShapeType.msoChart, Left = 40, Top = 100, Width = 720, Height = 405, Chart = new Chart(chartType) });
        }

        /// <summary>
        /// Position and width are fixed and the height is left at zero. PowerPoint's AddTable takes
        /// optional Left, Top, Width and Height.
        /// </summary>
        public Shape AddTable(int NumRows, int NumColumns)
        {
            return Add(new Shape { Type = MsoShapeType.msoTable, Left = 40, Top = 100, Width = 600, Table = new Table(NumRows, NumColumns, 600) });
        }

        /// <summary>
        /// LinkToFile, SaveWithDocument and compress are ignored, and the file's bytes are always
        /// kept in the shape. PowerPoint can link to the file instead of embedding it.
        /// </summary>
        public Shape AddPicture2(string FileName, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width, float Height, MsoPictureCompress compress)
        {
            return Add(new Shape { Type = MsoShapeType.msoPicture, Left = Left, Top = Top, Width = Width, Height = Height, picture = File.ReadAllBytes(FileName) });
        }

        private Shape Add(Shape shape)
        {
            items.Add(shape);
            return shape;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Shape
    {
        [JsonProperty("placeholder")]
        internal PpPlaceholderType? placeholder;
        [JsonProperty("picture")]
        internal byte[] picture;

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("type")]
        public MsoShapeType Type { get; set; }
        [JsonProperty("left")]
        public float Left { get; set; }
        [JsonProperty("top")]
        public float Top { get; set; }
        [JsonProperty("width")]
        public float Width { get; set; }
        [JsonProperty("height")]
        public float Height { get; set; }
        [JsonProperty("table")]
        public Table Table { get; internal set; }
        [JsonProperty("chart")]
        public Chart Chart { get; internal set; }
        public TextFrame TextFrame { get; private set; } = new TextFrame();

        /// <summary>
        /// Charts, tables and pictures hold no text of their own.
        /// </summary>
        public MsoTriState HasTextFrame
        {
            get { return Table == null && Chart == null && picture == null ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
        }

        /// <summary>
        /// Throws for a shape that is not a placeholder.
        /// </summary>
        public PlaceholderFormat PlaceholderFormat
        {
            get { return new PlaceholderFormat { Type = placeholder.Value }; }
        }

        // The text frame's contents, saved flat on the shape.
        private TextRange Text
        {
            get { return HasTextFrame == MsoTriState.msoTrue ? TextFrame.TextRange : null; }
        }

        [JsonProperty("text")]
        private string text
        {
            get { return Text?.Text; }
            set { TextFrame.TextRange.Text = value; }
        }

        [JsonProperty("fontSize")]
        private float? fontSize
        {
            get { return Text?.size; }
            set { TextFrame.TextRange.size = value.Value; }
        }

        [JsonProperty("bold")]
        private List<int[]> bold
        {
            get { return Text?.bold; }
            set { TextFrame.TextRange.bold = value; }
        }

        [JsonProperty("italic")]
        private List<int[]> italic
        {
            get { return Text?.italic; }
            set { TextFrame.TextRange.italic = value; }
        }

        internal Shape CopyPlaceholder()
        {
            Shape copy = (Shape)MemberwiseClone();
            copy.TextFrame = new TextFrame();
            copy.TextFrame.TextRange.size = TextFrame.TextRange.size;
            return copy;
        }
    }

    public class PlaceholderFormat
    {
        public PpPlaceholderType Type { get; internal set; }
    }

    public class TextFrame
    {
        public TextRange TextRange { get; } = new TextRange();

        public MsoTriState HasText
        {
            get { return TextRange.Text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
        }
    }

    /// <summary>
    /// Text with one font size, and the 1-based [start, length] spans set bold or italic.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TextRange
    {
        private readonly TextRange whole;
        private readonly int start, length;

        [JsonProperty("fontSize")]
        internal float size;
        [JsonProperty("bold")]
        internal List<int[]> bold = new List<int[]>();
        [JsonProperty("italic")]
        internal List<int[]> italic = new List<int[]>();

        public TextRange()
        {
        }

        private TextRange(TextRange whole, int start, int length)
        {
            this.whole = whole;
            this.start = start;
            this.length = length;
        }

        [JsonProperty("text")]
        public string Text { get; set; } = "";

        public Font Font
        {
            get { return whole == null ? new Font(this, 1, Text.Length) : new Font(whole, start, length); }
        }

        public TextRange Characters(int Start, int Length)
        {
            return new TextRange(this, Start, Length);
        }

        /// <summary>
        /// Copy and Paste pass through a static field rather than the system clipboard that
        /// PowerPoint uses.
        /// </summary>
        public void Copy()
        {
            Application.Clipboard = new TextRange();
            Application.Clipboard.Take(this);
        }

        public void Paste()
        {
            Take(Application.Clipboard);
        }

        private void Take(TextRange from)
        {
            Text = from.Text;
            size = from.size;
            bold = new List<int[]>(from.bold);
            italic = new List<int[]>(from.italic);
        }
    }

    public class Font
    {
        private readonly TextRange range;
        private readonly int[] span;

        internal Font(TextRange range, int start, int length)
        {
            this.range = range;
            span = new int[] { start, length };
        }

        /// <summary>
        /// Size is one value for the whole text, so setting it through Characters changes every
        /// character. In PowerPoint it changes only those characters.
        /// </summary>
        public float Size
        {
            get { return range.size; }
            set { range.size = value; }
        }

        /// <summary>
        /// Bold reads true only for a span set with exactly the same start and length. PowerPoint
        /// reports bold per character, mixed spans included.
        /// </summary>
        public MsoTriState Bold
        {
            get { return Marked(range.bold); }
            set { Mark(range.bold, value); }
        }

        public MsoTriState Italic
        {
            get { return Marked(range.italic); }
            set { Mark(range.italic, value); }
        }

        private MsoTriState Marked(List<int[]> spans)
        {
            return spans.Any(s => s.SequenceEqual(span)) ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        }

        private void Mark(List<int[]> spans, MsoTriState state)
        {
            spans.RemoveAll(s => s.SequenceEqual(span));
            if (state == MsoTriState.msoTrue)
            {
                spans.Add(span);
            }
        }
    }
}
