namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    using System.Drawing;

    /// <summary>
    /// A font measured with System.Drawing; all metrics are in points. A font never changes: each
    /// As... method and InPoints return a new font made by the same factory.
    /// </summary>
    internal class FontInfo : IFontInfo
    {
        /// <summary>
        /// Makes fonts with one set of ligature, kerning and mode settings. GDI+ measuring has no
        /// switch for ligatures and kerning, so the fonts only keep them.
        /// </summary>
        internal class Factory
        {
            internal Factory(Ligatures ligatures, Kerning kerning, Mode mode)
            {
                Ligatures = ligatures;
                Kerning = kerning;
                Mode = mode;
            }

            internal Ligatures Ligatures { get; private set; }

            internal Kerning Kerning { get; private set; }

            internal Mode Mode { get; private set; }

            /// <summary>
            /// Returns the family that the system really uses for the name, since System.Drawing
            /// quietly puts another family in place of one that is not installed.
            /// </summary>
            internal string TrueFontFamily(string name)
            {
                using (var font = new Font(name, 10))
                {
                    return font.FontFamily.Name;
                }
            }

            internal FontInfo Create(string face, bool italic, bool bold, bool underline, double sizeInPoints)
            {
                return new FontInfo(this, face, italic, bold, underline, sizeInPoints);
            }
        }

        // GDI+ objects are not thread-safe, so all measuring goes through this one Graphics under a
        // lock on it.
        private static readonly Graphics s_graphics = Graphics.FromImage(new Bitmap(1, 1));

        private static readonly StringFormat s_format = new StringFormat(StringFormat.GenericTypographic)
        {
            FormatFlags = StringFormat.GenericTypographic.FormatFlags | StringFormatFlags.MeasureTrailingSpaces
        };

        private Factory m_factory;
        private Font m_font;

        private FontInfo(Factory factory, string face, bool italic, bool bold, bool underline, double sizeInPoints)
        {
            m_factory = factory;
            FaceName = face;
            Italic = italic;
            Bold = bold;
            Underline = underline;
            SizeInPoints = sizeInPoints;
            FontStyle style = (bold ? FontStyle.Bold : FontStyle.Regular) | (italic ? FontStyle.Italic : FontStyle.Regular)
                | (underline ? FontStyle.Underline : FontStyle.Regular);
            m_font = new Font(face, (float)sizeInPoints, style, GraphicsUnit.Point);
            // The family's design units are scaled to the size: line spacing and ascent per em.
            FontFamily family = m_font.FontFamily;
            double pointsPerUnit = sizeInPoints / family.GetEmHeight(m_font.Style);
            LineHeight = family.GetLineSpacing(m_font.Style) * pointsPerUnit;
            Baseline = family.GetCellAscent(m_font.Style) * pointsPerUnit;
            Emdash = Width("\u2014");
        }

        private double Width(string text)
        {
            if (text.Length == 0)
                return 0;
            // The width is measured in pixels and turned into points here, since libgdiplus
            // ignores a Graphics' PageUnit when it measures.
            lock (s_graphics)
            {
                return s_graphics.MeasureString(text, m_font, PointF.Empty, s_format).Width * 72.0 / s_graphics.DpiX;
            }
        }

        public string FaceName { get; private set; }

        public double SizeInPoints { get; private set; }

        public bool Bold { get; private set; }

        public bool Italic { get; private set; }

        public bool Underline { get; private set; }

        public Mode CurrentMode
        {
            get { return m_factory.Mode; }
        }

        public double LineHeight { get; private set; }

        public double Baseline { get; private set; }

        public double Emdash { get; private set; }

        public void Measure(string text, int start, out double width, out double widthWithoutTrailingSpaces)
        {
            string part = text.Substring(start);
            string trimmed = part.TrimEnd(' ');
            width = Width(part);
            widthWithoutTrailingSpaces = trimmed.Length == part.Length ? width : Width(trimmed);
        }

        public int GetMaxChars(string text, int start, out double width, out double widthWithoutTrailingSpaces, double availableWidth)
        {
            // The range is halved until the largest count that fits is found; a count is kept only
            // after it was measured to fit, so no more characters are returned than fit.
            int fits = 0;
            int tooMany = text.Length - start + 1;
            while (tooMany - fits > 1)
            {
                int count = (fits + tooMany) / 2;
                if (Width(text.Substring(start, count)) <= availableWidth)
                    fits = count;
                else
                    tooMany = count;
            }
            Measure(text.Substring(0, start + fits), start, out width, out widthWithoutTrailingSpaces);
            return fits;
        }

        /// <summary>
        /// The same font without bold, italic and underline.
        /// </summary>
        internal IFontInfo AsRegular()
        {
            return m_factory.Create(FaceName, false, false, false, SizeInPoints);
        }

        /// <summary>
        /// The same font in bold.
        /// </summary>
        internal IFontInfo AsBold()
        {
            return m_factory.Create(FaceName, Italic, true, Underline, SizeInPoints);
        }

        /// <summary>
        /// The same font in italic.
        /// </summary>
        internal IFontInfo AsItalic()
        {
            return m_factory.Create(FaceName, true, Bold, Underline, SizeInPoints);
        }

        /// <summary>
        /// The same font underlined.
        /// </summary>
        internal IFontInfo AsUnderLine()
        {
            return m_factory.Create(FaceName, Italic, Bold, true, SizeInPoints);
        }

        /// <summary>
        /// The same font in another size.
        /// </summary>
        internal IFontInfo InPoints(double sizeInPoints)
        {
            return m_factory.Create(FaceName, Italic, Bold, Underline, sizeInPoints);
        }
    }
}
