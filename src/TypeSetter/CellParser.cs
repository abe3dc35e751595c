/*
 * Turns an XML markup document whose root element is "CellRendering" into a linked structure of
 * cells (box, text, table, image and newline cells) for typesetting, and records either the
 * finished root cell or the exception that stopped parsing. One XmlReader, kept in the
 * controller's CurrentNode, is advanced by a recursive descent: each element handler reads and
 * validates its attributes, passes the results to the matching controller method, links its new
 * cell after the controller's CurrentCell, and then consumes child nodes until its own end
 * element. CurrentCell is the shared tail of the chain being built; handlers move it forward, set
 * it to null when content must start a new InnerCell, or leave a closing marker cell as the tail.
 * Validation errors are raised as XmlException carrying the reader's line and position when they
 * can be read. Callers run ProcessText or ProcessFile and then read Result and ResultException.
 */
namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Windows.Media.Imaging;
    using System.Xml;

    /// <summary>
    /// A parser instance keeps the base font and the controller between runs; every run through
    /// Process first clears Result and ResultException, so only the outcome of the latest call is
    /// visible.
    /// </summary>
    internal class CellParser
    {
        #region fields

        /// <summary>
        /// Font used only when the root BoxCell of a CellRendering element is created; every other
        /// cell is constructed from a cell that already exists.
        /// </summary>
        private FontInfo m_basefont;
        /// <summary>
        /// Shared parsing state: CurrentNode is the XmlReader that all handlers advance in turn,
        /// CurrentCell is the cell after which the next parsed cell is linked through Next, and
        /// Resolver supplies image resources. Its Process* methods receive the parsed attribute
        /// values for each cell.
        /// </summary>
        private ParserController m_controller;

        #endregion

        #region ctor

        internal CellParser(FontInfo basefont, ParserController controller)
        {
            this.m_basefont = basefont;
            this.m_controller = controller;
        }

        #endregion

        #region properties

        /// <summary>
        /// Root box cell of the last successful run. It stays null when parsing failed, and also
        /// when the input contained no element at all, in which case ResultException is null as
        /// well.
        /// </summary>
        internal ICell Result { get; private set; }
        /// <summary>
        /// Exception caught during the last run; null after success or when the input held no
        /// element. Failures in parsing, image loading and controller calls all end up here rather
        /// than being thrown to the caller.
        /// </summary>
        internal Exception ResultException { get; private set; }

        #endregion

        #region private methods

        /// <summary>
        /// Reads every attribute of the current element into a dictionary with case-insensitive
        /// keys, so "source" and "Source" find the same entry, and when two names differ only in
        /// case the later value wins. It returns null when there are no attributes, and the Pick
        /// helpers treat null as "nothing given".
        /// </summary>
        private Dictionary<string, string> CollectAttributes()
        {
            XmlReader curNode = this.m_controller.CurrentNode;

            if (!curNode.HasAttributes)
            {
                return null;
            }

            // InvariantCultureIgnoreCase keeps name matching independent of the current culture.
            Dictionary<string, string> attribs = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            for (int ind = 0; ind < curNode.AttributeCount; ind++)
            {
                curNode.MoveToAttribute(ind);
                attribs[curNode.Name] = curNode.Value;
            }

            // Moving back to the element is required: otherwise the reader would stay on the last
            // attribute, and the following IsEmptyElement, Name and Read calls in the handlers
            // would see that attribute instead of the element.
            curNode.MoveToElement();

            return attribs;
        }

        /// <summary>
        /// Builds an XmlException whose position comes from the reader's LineNumber and
        /// LinePosition properties. These are looked up by reflection on the reader's runtime type
        /// because the XmlReader base class does not declare them. When the lookup fails, its
        /// exception is swallowed and the value stays 0, so building an error message cannot throw
        /// an error of its own.
        /// </summary>
        private System.Xml.XmlException MakeXmlException(string msg)
        {
            System.Reflection.BindingFlags bindFlags = System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Instance
                                                       | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
            // The runtime type is used, not XmlReader, so properties that only the concrete reader
            // class provides can be found.
            Type type = this.m_controller.CurrentNode.GetType();
            int line = 0;
            int pos = 0;

            // The two reads are in separate try blocks so a failure to read the line number does
            // not also lose the position, and the other way round.
            try
            {
                line = (int)type.InvokeMember("LineNumber", bindFlags, null, this.m_controller.CurrentNode, null);
            }
            catch
            {
            }

            try
            {
                pos = (int)type.InvokeMember("LinePosition", bindFlags, null, this.m_controller.CurrentNode, null);
            }
            catch
            {
            }

            // There is no inner exception; a line and position of 0 mean the position could not be
            // read.
            return new XmlException(msg, null, line, pos);
        }

        /// <summary>
        /// Reads an optional number: it returns null when there are no attributes or the name is
        /// missing, otherwise it parses the value with invariant culture and NumberStyles.Float.
        /// Both bounds are inclusive. For example, Size="0.05" checked against [0.1 .. 100] throws,
        /// and Size="1,5" throws as non-numeric because the comma is not a decimal separator here.
        /// </summary>
        private double? Pick(Dictionary<string, string> attributes, string name, double min, double max)
        {
            if (attributes == null)
            {
                return null;
            }

            string val;

            // An attribute that is present but empty, such as Width="", is not treated as absent:
            // it reaches TryParse and fails as non-numeric.
            if (!attributes.TryGetValue(name, out val))
            {
                return null;
            }

            double v;

            // The invariant format makes "12.5" mean twelve and a half regardless of the user's
            // locale; Float allows surrounding whitespace, a sign, a decimal point and an
            // exponent, but no thousands separators.
            if (!double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out v))
            {
                throw this.MakeXmlException(
                    "The attribute \"" + name + "\" of \"" + this.m_controller.CurrentNode.Name + "\" has no numeric value.");
            }

            // Any value equal to min or max is accepted; NaN passes this test because every
            // comparison with NaN is false.
            if ((v < min) || (v > max))
            {
                throw this.MakeXmlException(
                    "The attribute \"" + name + "\" of \"" + this.m_controller.CurrentNode.Name + "\" is not within the range [" + min + " .. " + max + "]");
            }

            return v;
        }

        /// <summary>
        /// Same as the nullable overload, but a missing attribute yields defaultValue, which is not
        /// checked against the range. This lets callers use an out-of-range default as a marker for
        /// "not given": Height passes default 0 with range [0.1 .. 1000], so 0 can only mean the
        /// attribute was absent.
        /// </summary>
        private double Pick(Dictionary<string, string> attributes, string name, double defaultValue, double min, double max)
        {
            double? val = this.Pick(attributes, name, min, max);

            // A present value has already passed the range check; only the absent case falls back
            // to the default.
            return val ?? defaultValue;
        }

        /// <summary>
        /// Parses an optional margin written as up to four comma-separated numbers in the order
        /// left, top, right, bottom. Missing or empty entries become 0, so "5,,2" gives left 5, top
        /// 0, right 2, bottom 0, and "3" sets only the left side. It returns null when the
        /// attribute is absent; each given number must lie in [min .. max].
        /// </summary>
        private IExtents PickExtents(Dictionary<string, string> attributes, string name, double min, double max)
        {
            if (attributes == null)
            {
                return null;
            }

            string val;

            if (!attributes.TryGetValue(name, out val))
            {
                return null;
            }

            Extents extents = Extents.CreateFrom(0.0);
            // Entries are not trimmed here, but NumberStyles.Float in the TryParse call accepts
            // leading and trailing spaces, so "1, 2" still parses.
            string[] parts = val.Split(',');

            // Five or more entries are rejected before any value is parsed, so "1,2,3,4,5" fails
            // even if every entry is numeric.
            if (parts.Length > 4)
            {
                throw this.MakeXmlException(
                    "The attribute \"" + name + "\" of \"" + this.m_controller.CurrentNode.Name + "\" has more than 4 entries.");
            }

            // The loop always runs over all four sides, whatever the number of entries, so every
            // side of the result is written and sides that were not given are set to 0.
            for (int ind = 0; ind < 4; ind++)
            {
                double vw = 0.0;

                // An empty entry, such as the middle one in "1,,3", is skipped without parsing and
                // keeps vw at 0.
                if ((parts.Length > ind) && !string.IsNullOrEmpty(parts[ind]))
                {
                    if (!double.TryParse(parts[ind], System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out vw))
                    {
                        throw this.MakeXmlException(
                            "The " + (ind + 1).ToString() + ". element of attribute \"" + name + "\" of \"" + this.m_controller.CurrentNode.Name
                            + "\" has no numeric value.");
                    }

                    if ((vw < min) || (vw > max))
                    {
                        throw this.MakeXmlException(
                            "The " + (ind + 1).ToString() + ". element of attribute \"" + name + "\" of \"" + this.m_controller.CurrentNode.Name
                            + "\" is not within the range [" + min + " .. " + max + "]");
                    }
                }

                // The loop index selects the side: 0 left, 1 top, 2 right, 3 bottom.
                switch (ind)
                {
                    case 0:
                        extents.LeftExtent = vw;
                        break;

                    case 1:
                        extents.TopExtent = vw;
                        break;

                    case 2:
                        extents.RightExtent = vw;
                        break;

                    case 3:
                        extents.BottomExtent = vw;
                        break;
                }
            }

            return extents;
        }

        /// <summary>
        /// When the attribute is absent, all four sides take defaultValue; when it is present,
        /// unspecified sides still become 0 and not the default. Every call shown passes a default
        /// of 0, so both cases give zeros.
        /// </summary>
        private IExtents PickExtents(Dictionary<string, string> attributes, string name, double defaultValue, double min, double max)
        {
            IExtents ex = this.PickExtents(attributes, name, min, max);

            // Only a missing attribute reaches this point; malformed values have already thrown.
            if (ex == null)
            {
                ex = Extents.CreateFrom(defaultValue);
            }

            return ex;
        }

        /// <summary>
        /// Returns the raw, untrimmed attribute value, or defaultValue when there are no attributes
        /// or the name is missing. Callers pass null as the default to tell "absent" apart from
        /// "present but empty", which is how flag attributes such as Inline and Paragraph work.
        /// </summary>
        private string Pick(Dictionary<string, string> attributes, string name, string defaultValue)
        {
            if (attributes == null)
            {
                return defaultValue;
            }

            string val;

            if (!attributes.TryGetValue(name, out val))
            {
                return defaultValue;
            }
            else
            {
                return val;
            }
        }

        /// <summary>
        /// Forwards the lookup to the controller's resolver; a null result means the name was not
        /// found.
        /// </summary>
        private T GetResource<T>(string name) where T : class
        {
            return this.m_controller.Resolver.GetResource<T>(name);
        }

        /// <summary>
        /// Handles an Image element. Source is required and not empty. A box cell wraps an image
        /// cell, the controller applies frame, margins and the Inline flag, and it may replace the
        /// box through the ref argument or set it to null. Only when a box remains is it linked
        /// into the chain and the picture loaded and sized. The element itself may contain nothing
        /// but whitespace, comments and processing instructions before its end tag.
        /// </summary>
        private void ProcessImage()
        {
            Dictionary<string, string> attrs = this.CollectAttributes();
            string source;

            // Both a missing Source and Source="" produce an empty string here and are rejected
            // with the same message.
            if ((source = this.Pick(attrs, "Source", string.Empty)) == string.Empty)
            {
                throw this.MakeXmlException("Node \"Image\" has no property \"Source\" or is has the wrong value.");
            }

            string val;
            // The box is built from the current tail cell and the image cell from the box, before
            // anything is linked.
            BoxCell box = new BoxCell(this.m_controller.CurrentCell);
            ImageCell img = new ImageCell(box);
            // FrameWidth and both margins default to 0 and are limited to [0 .. 100].
            double frameWidth = this.Pick(attrs, "FrameWidth", 0, 0, 100);
            IExtents outerMargin = this.PickExtents(attrs, "OuterMargin", 0, 0, 100);
            IExtents innerMargin = this.PickExtents(attrs, "InnerMargin", 0, 0, 100);
            bool inline = false;

            // Inline works as a presence flag: Inline="" turns it on, no attribute leaves it off,
            // and any other text, even "true", throws.
            val = this.Pick(attrs, "Inline", null);

            if (val == string.Empty)
            {
                inline = true;
            }
            else if (val != null)
            {
                throw this.MakeXmlException("Node \"Image\" has property \"Inline\" with a non-empty value.");
            }

            // Height and Width default to 0, which lies outside [0.1 .. 1000], so 0 later means
            // "not given" when the displayed size is worked out.
            double userHeight = this.Pick(attrs, "Height", 0, 0.1, 1000);
            double userWidth = this.Pick(attrs, "Width", 0, 0.1, 1000);

            // The box is passed by ref: after this call it may be a different cell or null, and
            // the code below works with whatever the controller left there.
            this.m_controller.ProcessImage(img, ref box, frameWidth, outerMargin, innerMargin, inline);

            // When the controller has set the box to null, no picture is loaded and nothing is
            // linked, but the element is still read to its end below.
            if (box != null)
            {
                // The box becomes the new tail, so text or elements that follow the image are
                // chained after it.
                this.m_controller.CurrentCell.Next = box;
                this.m_controller.CurrentCell = box;
                box.InnerCell = img;

                double nativeHeight;
                double nativeWidth;

                // The way the picture is loaded follows the image cell's font mode: GDI mode
                // stores a System.Drawing.Bitmap, every other mode stores a WPF BitmapImage.
                if (img.Font.CurrentMode == Mode.Gdi)
                {
                    try
                    {
                        Bitmap image = null;

                        // A case-insensitive "resource::" prefix selects a resolver lookup;
                        // Substring(10) removes exactly those ten characters, so "resource::Logo"
                        // looks up "Logo".
                        if (source.StartsWith("resource::", StringComparison.InvariantCultureIgnoreCase))
                        {
                            source = source.Substring(10);

                            image = this.m_controller.Resolver.GetResource<Bitmap>(source);

                            if (image == null)
                            {
                                throw new Exception("item not found in resources");
                            }
                        }
                        else
                        {
                            // Without the prefix, Source is treated as a file name and opened by
                            // the Bitmap constructor.
                            image = new Bitmap(source);
                        }

                        img.ContentGdi = image;
                        // Pixels are turned into points (1/72 inch) with the bitmap's own
                        // resolution: a picture 300 pixels high at 96 dpi is 300 * 72 / 96 = 225
                        // points high.
                        nativeHeight = (image.Height * 72.0 / image.VerticalResolution);
                        nativeWidth = (image.Width * 72.0 / image.HorizontalResolution);
                    }
                    catch (Exception e)
                    {
                        // Every load failure, including a missing resource, is rethrown as an
                        // XmlException with the reader position, the source text and the original
                        // message.
                        throw this.MakeXmlException("Cannot create an image from \"" + source + "\": " + e.Message);
                    }
                }
                else
                {
                    try
                    {
                        // This instance is used only for files; the resource branch replaces it
                        // with the resolver's object or a newly decoded one.
                        BitmapImage image = new BitmapImage();

                        // we prefer the already decoded image, even if its encoding was lossy
                        if (source.StartsWith("resource::", StringComparison.InvariantCultureIgnoreCase))
                        {
                            source = source.Substring(10);
                            // A resource that is already a BitmapImage is used as it is; otherwise
                            // a GDI Bitmap resource is encoded to PNG in memory and decoded into a
                            // new BitmapImage.
                            image = this.m_controller.Resolver.GetResource<BitmapImage>(source);

                            if (image == null)
                            {
                                // If neither resource type exists, the generic exception thrown
                                // here is wrapped into an XmlException by the catch below.
                                Bitmap gdi = this.m_controller.Resolver.GetResource<Bitmap>(source);

                                if (gdi == null)
                                {
                                    throw new Exception("item not found in resources");
                                }
                                else
                                {
                                    // The memory stream stays as the image's StreamSource and is
                                    // not disposed here.
                                    MemoryStream stream = new MemoryStream();
                                    gdi.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                                    image = new BitmapImage();
                                    image.BeginInit();
                                    // Save leaves the stream position at its end; rewinding is
                                    // needed, or the decoder would find no data to read.
                                    stream.Seek(0, SeekOrigin.Begin);
                                    image.StreamSource = stream;
                                    image.EndInit();
                                }
                            }
                        }
                        else
                        {
                            // Files are first loaded through GDI from their full path, re-encoded
                            // to PNG in memory and then decoded by WPF, so WPF only ever decodes
                            // PNG data here.
                            Stream stream = new MemoryStream();
                            // GetFullPath resolves a relative Source against the process's current
                            // directory.
                            Bitmap gdi = new Bitmap(Path.GetFullPath(source));
                            gdi.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            gdi.Dispose();
                            image.BeginInit();
                            stream.Seek(0, SeekOrigin.Begin);
                            image.StreamSource = stream;
                            image.EndInit();
                        }

                        img.ContentWpf = image;
                        // WPF image sizes are given in units of 1/96 inch, so dividing by 96 and
                        // multiplying by 72 gives points: 192 units become 144 points.
                        nativeHeight = (image.Height / 96.0 * 72.0);
                        nativeWidth = (image.Width / 96.0 * 72.0);
                    }
                    catch (Exception e)
                    {
                        throw this.MakeXmlException("Cannot create an image from \"" + source + "\": " + e.Message);
                    }
                }

                // Both Height and Width given: both are used as written and the aspect ratio may
                // change. If only one is given, the other is scaled to keep the native ratio; with
                // no size given the native size is used. Example: native 200 wide by 100 high with
                // Height 50 gives Width 50 / 100 * 200 = 100.
                if ((userHeight != 0) && (userWidth != 0))
                {
                    img.Place.Height = userHeight;
                    img.Place.Width = userWidth;
                }
                else if (userHeight != 0)
                {
                    img.Place.Height = userHeight;
                    // The height alone sets the scale factor: userHeight / nativeHeight is applied
                    // to the native width.
                    img.Place.Width = userHeight / nativeHeight * nativeWidth;
                }
                else if (userWidth != 0)
                {
                    // The width alone sets the scale factor: userWidth / nativeWidth is applied to
                    // the native height.
                    img.Place.Height = userWidth / nativeWidth * nativeHeight;
                    img.Place.Width = userWidth;
                }
                else
                {
                    // Neither attribute given: the picture keeps its native size in points.
                    img.Place.Width = nativeWidth;
                    img.Place.Height = nativeHeight;
                }
            }

            // A self-closing element produces no EndElement node, so the loop below would run on
            // into the parent's content; the early return stops it.
            if (this.m_controller.CurrentNode.IsEmptyElement)
            {
                // compatibility with older XmlReader
                return;
            }

            // Only the closing Image tag ends the element: text, child elements or a different end
            // tag throw, and reaching the end of input falls through to the final exception.
            while (this.m_controller.CurrentNode.Read())
            {
                switch (this.m_controller.CurrentNode.NodeType)
                {
                    // An end tag with another name can only close an outer element, which means
                    // Image was never closed.
                    case System.Xml.XmlNodeType.EndElement:

                        if (this.m_controller.CurrentNode.Name == "Image")
                        {
                            return;
                        }

                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                            + ") in \"Image\".");

                    // These node kinds carry no content for the layout and are skipped.
                    case System.Xml.XmlNodeType.ProcessingInstruction:
                    case System.Xml.XmlNodeType.Comment:
                    case System.Xml.XmlNodeType.Whitespace:
                        break;

                    default:
                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                            + ") in \"Image\".");
                }
            }

            // Reached only when the reader ran out of input inside the element.
            throw this.MakeXmlException("Termination node for \"Image\" expected.");
        }

        /// <summary>
        /// Handles a Newline element. Distance, Factor and Paragraph are mutually exclusive;
        /// Distance and Factor default to 0 meaning "not given" and must lie in [0.01 .. 100] when
        /// present. The newline cell is linked after the current tail and becomes the new tail
        /// before the element's remaining nodes are checked.
        /// </summary>
        private void ProcessNewline()
        {
            Dictionary<string, string> attrs = this.CollectAttributes();
            string val;
            NewlineCell newline = new NewlineCell(this.m_controller.CurrentCell);
            // Distance="0" is rejected by the range check, so 0 after this call always means the
            // attribute was absent.
            double dist = this.Pick(attrs, "Distance", 0, 0.01, 100);
            double factor = this.Pick(attrs, "Factor", 0, 0.01, 100);
            bool paragraph = false;

            // Paragraph is a presence flag: Paragraph="" sets it, and any other value throws.
            val = this.Pick(attrs, "Paragraph", null);

            if (val == string.Empty)
            {
                paragraph = true;
            }
            else if (val != null)
            {
                throw this.MakeXmlException("Node \"Newline\" has property \"Paragraph\" with a non-empty value.");
            }

            // Counts how many of the two numeric extents were given; the 0 sentinels of the Pick
            // calls make this possible.
            int ext = ((dist > 0) ? 1 : 0) + ((factor > 0) ? 1 : 0);
            // When this line is reached a non-null val can only be the empty string, because any
            // other value has already thrown.
            int par = (val != null) ? 1 : 0;

            // Any two options together are an error: Distance="2" with Factor="1.5" gives 2, and
            // Paragraph="" with Distance="3" gives 1 + 1.
            if ((ext + par) > 1)
            {
                throw this.MakeXmlException("Cannot accept more than one extent property for node \"Newline\".");
            }

            // The controller receives the cell before it is linked, so the cell's settings are in
            // place when it joins the chain.
            this.m_controller.ProcessNewline(newline, dist, factor, paragraph);
            this.m_controller.CurrentCell.Next = newline;
            this.m_controller.CurrentCell = newline;

            // A self-closing Newline has no end tag to wait for.
            if (this.m_controller.CurrentNode.IsEmptyElement)
            {
                // compatibility with older XmlReader
                return;
            }

            // Like Image, Newline accepts no content: only whitespace, comments and processing
            // instructions may appear before its end tag.
            while (this.m_controller.CurrentNode.Read())
            {
                switch (this.m_controller.CurrentNode.NodeType)
                {
                    case System.Xml.XmlNodeType.EndElement:

                        if (this.m_controller.CurrentNode.Name == "Newline")
                        {
                            return;
                        }

                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                            + ") in \"Newline\".");

                    case System.Xml.XmlNodeType.ProcessingInstruction:
                    case System.Xml.XmlNodeType.Comment:
                    case System.Xml.XmlNodeType.Whitespace:
                        break;

                    default:
                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                            + ") in \"Newline\".");
                }
            }

            throw this.MakeXmlException("Termination node for \"Newline\" expected.");
        }

        /// <summary>
        /// Turns a comma-separated style list into TextFormat flags. It returns null when the
        /// attribute is absent and TextFormat.Default when the value is blank. Entries are trimmed
        /// and compared without regard to case, so " bold , Italic " gives Bold | Italic. Regular
        /// cannot be combined with Italic, Bold or Underlined in either order, and an empty entry
        /// such as the middle one in "Bold,,Italic" is rejected as unknown.
        /// </summary>
        private TextFormat? Style(string style, string propertyName)
        {
            if (style == null)
            {
                return null;
            }

            string[] parts = style.Split(',');

            if (parts.Length == 0)
            {
                return TextFormat.Default;
            }

            // A blank or whitespace-only value counts as an explicit request for the default
            // format, not as absent.
            if ((parts.Length == 1) && (parts[0].Trim() == string.Empty))
            {
                return TextFormat.Default;
            }

            // Flags are combined with OR, so repeating a value, as in "Bold,Bold", is accepted and
            // has no further effect.
            TextFormat value = TextFormat.None;
            bool hasRegular = false;
            bool hasItalicBoldOrUnderlined = false;

            foreach (string p in parts)
            {
                string part = p.Trim();

                switch (part.ToUpperInvariant())
                {
                    // Regular placed after another style is caught here; Regular placed before one
                    // is caught in that style's case through hasRegular.
                    case "REGULAR":

                        if (hasItalicBoldOrUnderlined)
                        {
                            throw this.MakeXmlException("Cannot mix \"" + propertyName + "\" value \"Regular\" with others.");
                        }

                        value |= TextFormat.Regular;
                        hasRegular = true;
                        break;

                    case "ITALIC":

                        if (hasRegular)
                        {
                            throw this.MakeXmlException("Cannot mix \"" + propertyName + "\" values \"Regular\" and \"Italic\".");
                        }

                        value |= TextFormat.Italic;
                        hasItalicBoldOrUnderlined = true;
                        break;

                    case "BOLD":

                        if (hasRegular)
                        {
                            throw this.MakeXmlException("Cannot mix \"" + propertyName + "\" values \"Regular\" and \"Bold\".");
                        }

                        value |= TextFormat.Bold;
                        hasItalicBoldOrUnderlined = true;
                        break;

                    case "UNDERLINED":

                        if (hasRegular)
                        {
                            throw this.MakeXmlException("Cannot mix \"" + propertyName + "\" values \"Regular\" and \"Underlined\".");
                        }

                        value |= TextFormat.Underlined;
                        hasItalicBoldOrUnderlined = true;
                        break;

                    // The part is quoted in the message after trimming, so the reported value may
                    // differ from the raw text by surrounding spaces.
                    default:
                        throw this.MakeXmlException(
                            "Unknown value \"" + part + " in property \"" + propertyName + "\" detected.");
                }
            }

            return value;
        }

        /// <summary>
        /// Turns a comma-separated list of frame sides into Edges flags: null when absent,
        /// Edges.None when blank, otherwise the union of the named sides, compared without regard
        /// to case after trimming. "Top, Left" gives Top | Left, "All" sets every side, and
        /// repeated names are accepted.
        /// </summary>
        private Edges? FramePosition(string position, string propertyName)
        {
            if (position == null)
            {
                return null;
            }

            string[] parts = position.Split(',');

            if (parts.Length == 0)
            {
                return Edges.None;
            }

            // A blank value returns None instead of failing as an unknown entry; ProcessTableCell
            // relies on this to turn Combine="" into a left connection.
            if ((parts.Length == 1) && (parts[0].Trim() == string.Empty))
            {
                return Edges.None;
            }

            Edges value = Edges.None;

            foreach (string p in parts)
            {
                string part = p.Trim();

                switch (part.ToUpperInvariant())
                {
                    // All can be combined with single sides; because the flags are ORed, the extra
                    // sides change nothing.
                    case "ALL":
                        value |= Edges.All;
                        break;

                    case "TOP":
                        value |= Edges.Top;
                        break;

                    case "LEFT":
                        value |= Edges.Left;
                        break;

                    case "BOTTOM":
                        value |= Edges.Bottom;
                        break;

                    case "RIGHT":
                        value |= Edges.Right;
                        break;

                    default:
                        throw this.MakeXmlException(
                            "Unknown value \"" + part + " in property \"" + propertyName + "\" detected.");
                }
            }

            return value;
        }

        /// <summary>
        /// Parses an alignment of one or two comma-separated parts: a horizontal value first (Left,
        /// Center, Right or Justified) and an optional vertical one (Top, Center, Bottom or
        /// BaselineTop). Null means absent. Unlike Style, the parts are not trimmed, so "Left,Top"
        /// is accepted while "Left, Top" fails because of the space before Top.
        /// </summary>
        private Alignment? Align(string alignment, string propertyName)
        {
            if (alignment == null)
            {
                return null;
            }

            string[] parts = alignment.Split(',');

            if (parts.Length == 0)
            {
                return Alignment.None;
            }

            // Three or more parts are rejected before any value is read.
            if (parts.Length > 2)
            {
                throw this.MakeXmlException("Extra value in property \"" + propertyName + "\" detected.");
            }

            Alignment value = Alignment.None;

            // An empty value reaches this switch as a single empty part and is reported as an
            // unknown value; there is no blank-means-default rule here.
            switch (parts[0].ToUpperInvariant())
            {
                case "LEFT":
                    value |= Alignment.Left;
                    break;

                // Center means horizontal centring in the first position and vertical centring in
                // the second.
                case "CENTER":
                    value |= Alignment.HorCenter;
                    break;

                case "RIGHT":
                    value |= Alignment.Right;
                    break;

                case "JUSTIFIED":
                    value |= Alignment.Justified;
                    break;

                default:
                    throw this.MakeXmlException(
                        "Unknown value \"" + parts[0] + " in property \"" + propertyName + "\" detected.");
            }

            // Without a second part, no vertical flag is set.
            if (parts.Length > 1)
            {
                switch (parts[1].ToUpperInvariant())
                {
                    case "TOP":
                        value |= Alignment.Top;
                        break;

                    case "CENTER":
                        value |= Alignment.VertCenter;
                        break;

                    case "BOTTOM":
                        value |= Alignment.Bottom;
                        break;

                    case "BASELINETOP":
                        value |= Alignment.BaselineTop;
                        break;

                    default:
                        throw this.MakeXmlException(
                            "Unknown value \"" + parts[1] + " in property \"" + propertyName + "\" detected.");
                }
            }

            return value;
        }

        /// <summary>
        /// Handles one Cell element inside a Row. Attributes given on the cell are passed to the
        /// controller for the box cell that ProcessRow created, and Combine makes the cell connect
        /// to a neighbouring cell. The content is built as a chain that starts at
        /// baseCell.InnerCell: CurrentCell is cleared first so the first text or element starts
        /// that chain instead of being linked after whatever came before the table.
        /// </summary>
        private void ProcessTableCell(BoxCell baseCell)
        {
            // CellProperties: Width, FrameWidth, InnerMargin, FramePosition, Align, Combine+FramePosition, Style
            // InnerCell: content of cell

            Dictionary<string, string> attrs = this.CollectAttributes();
            // val holds the raw CellWidth text; a width per cell is only allowed as an empty
            // marker.
            string val;

            // Widths belong to the table header (CellWidth1, CellWidth2 and so on); on a single
            // cell only CellWidth="" is accepted.
            val = this.Pick(attrs, "CellWidth", null);

            double? width = null;

            if (val != null)
            {
                // Present and empty gives -1, absent gives null; both are handed to the controller
                // as they are.
                width = -1;

                if (val.Trim() != string.Empty)
                {
                    throw this.MakeXmlException("The property \"CellWidth\" of an individual cell needs to have the empty value.");
                }
            }

            // The nullable overloads keep absent attributes as null so the controller can tell
            // them apart from values written on the cell. Frame width and margin sides must lie in
            // [0 .. 100].
            double? frameWidth = this.Pick(attrs, "CellFrameWidth", 0, 100);
            IExtents innerMargin = this.PickExtents(attrs, "CellInnerMargin", 0, 100);

            // Each helper returns null for a missing attribute, so only properties actually
            // written on the cell come through as values.
            Edges? framePosition = this.FramePosition(this.Pick(attrs, "CellFramePosition", null), "CellFramePosition");
            Alignment? align = this.Align(this.Pick(attrs, "CellAlign", null), "CellAlign");
            TextFormat? style = this.Style(this.Pick(attrs, "CellStyle", null), "CellStyle");

            // Combine is read as raw text first so that its mere presence can be detected, even
            // with an empty value.
            string combine = this.Pick(attrs, "Combine", null);
            Edges? connect = null;

            if (combine != null)
            {
                Edges? combinate = this.FramePosition(combine, "Combine");

                // combinate cannot be null here because combine is not null; the parsed sides are
                // used directly.
                connect = combinate ?? Edges.All;

                // A blank Combine parses to Edges.None and is turned into a left connection:
                // Combine="" behaves like Combine="Left", while Combine="Top" stays Top.
                if (connect == Edges.None)
                {
                    connect = Edges.Left;
                }
            }

            // The cell attributes are applied after ProcessRow has already passed the row-level
            // values to the controller for this same cell.
            this.m_controller.ProcessTableCell(baseCell, width, connect, frameWidth, framePosition, innerMargin, align, style);
            // A null tail tells the content loop below to create baseCell.InnerCell for the first
            // piece of content.
            this.m_controller.CurrentCell = null;

            if (this.m_controller.CurrentNode.IsEmptyElement)
            {
                // compatibility with older XmlReader
                return;
            }

            while (this.m_controller.CurrentNode.Read())
            {
                switch (this.m_controller.CurrentNode.NodeType)
                {
                    case XmlNodeType.Text:
                    case XmlNodeType.Whitespace:

                        // described by "Combine" attribute?
                        if (baseCell.WidthSpecifier == WidthSpecifier.ColumnContinuation)
                        {
                            // Once the controller has marked the cell as a column continuation,
                            // the cell may hold only whitespace, which is skipped; any real text
                            // throws.
                            if (this.m_controller.CurrentNode.NodeType == XmlNodeType.Text)
                            {
                                throw this.MakeXmlException("A cell with the \"Combine\" property must not have content.");
                            }
                            else
                            {
                                // ignoring whitespaces
                                break;
                            }
                        }

                        // The first piece of text becomes the head of the cell's content chain;
                        // later pieces are appended after the current tail.
                        if (baseCell.InnerCell == null)
                        {
                            TextCell text = new TextCell(baseCell, this.m_controller.CurrentNode.Value);

                            baseCell.InnerCell = text;
                            this.m_controller.CurrentCell = text;
                        }
                        else
                        {
                            // A nested Span or Table may have moved the tail in between, so new
                            // text follows whatever CurrentCell is now, not the head.
                            Cell addition = new TextCell(this.m_controller.CurrentCell, this.m_controller.CurrentNode.Value);

                            this.m_controller.CurrentCell.Next = addition;
                            this.m_controller.CurrentCell = addition;
                        }

                        break;

                    case XmlNodeType.Element:

                        // A continuation cell may not contain elements either.
                        if (baseCell.WidthSpecifier == WidthSpecifier.ColumnContinuation)
                        {
                            throw this.MakeXmlException("A cell with the \"Combine\" property must not have content.");
                        }

                        // Nested handlers link their cells after CurrentCell and would fail on a
                        // null tail, so an empty text cell is put in first when the cell has no
                        // content yet.
                        if (baseCell.InnerCell == null)
                        {
                            TextCell text = new TextCell(baseCell);

                            baseCell.InnerCell = text;
                            this.m_controller.CurrentCell = text;
                        }

                        // A cell accepts the same child elements as a span and as the root; the
                        // handlers call one another recursively, so tables can be nested inside
                        // cells.
                        switch (this.m_controller.CurrentNode.Name)
                        {
                            case "Table":
                                this.ProcessTable();
                                break;

                            case "Span":
                                this.ProcessSpan();
                                break;

                            case "Newline":
                                this.ProcessNewline();
                                break;

                            case "Image":
                                this.ProcessImage();
                                break;

                            default:
                                throw this.MakeXmlException(
                                    "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                    + ") in \"Cell\".");
                        }

                        break;

                    case System.Xml.XmlNodeType.EndElement:

                        // Clearing the tail means no content that follows can be linked onto this
                        // cell's chain; ProcessRow collects cells in a list, not through Next.
                        if (this.m_controller.CurrentNode.Name == "Cell")
                        {
                            this.m_controller.CurrentCell = null;
                            return;
                        }

                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                            + ") in \"Cell\".");

                    // Whitespace is not listed here because the Text case above already turns it
                    // into content.
                    case System.Xml.XmlNodeType.ProcessingInstruction:
                    case System.Xml.XmlNodeType.Comment:
                        break;

                    default:
                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                            + ") in \"Cell\".");
                }
            }

            // Reached only when the input ends inside a Cell.
            throw this.MakeXmlException("Termination node for \"Cell\" expected.");
        }

        /// <summary>
        /// Handles one Row element. Row attributes serve as defaults for every cell in the row. For
        /// each Cell element a box cell is created from the column master cell at the same index,
        /// the controller receives the row values, and then ProcessTableCell applies the cell's own
        /// values and content. When the row closes, empty cells are added until it has exactly as
        /// many cells as the table has columns, and the list is appended to table.Rows.
        /// </summary>
        private void ProcessRow(TableCell table)
        {
            // CellProperties: Width, FrameWidth, InnerMargin, FramePosition, Align, Style
            // InnerCell: Cell* (or nothing)

            Dictionary<string, string> attrs = this.CollectAttributes();

            // Row-level values stay null when absent, so the controller can tell which defaults
            // the row actually sets.
            double? frameWidth = this.Pick(attrs, "CellFrameWidth", 0, 100);
            IExtents innerMargin = this.PickExtents(attrs, "CellInnerMargin", 0, 100);
            Edges? framePosition = this.FramePosition(this.Pick(attrs, "CellFramePosition", null), "CellFramePosition");
            Alignment? align = this.Align(this.Pick(attrs, "CellAlign", null), "CellAlign");
            TextFormat? style = this.Style(this.Pick(attrs, "CellStyle", null), "CellStyle");
            // The row is collected here and added to the table only after it is complete.
            List<IBoxCell> cells = new List<IBoxCell>();
            BoxCell cell;
            int count = 0;

            // A self-closing Row becomes a row of empty cells, one for each declared column.
            if (this.m_controller.CurrentNode.IsEmptyElement)
            {
                // compatibility with older XmlReader
                while (count < table.Columns.Count)
                {
                    // Empty cells receive the row values but get no content and no cell-level
                    // attributes.
                    cell = new BoxCell(table.Columns[count]);
                    this.m_controller.ProcessTableRow(cell, frameWidth, framePosition, innerMargin, align, style);
                    cells.Add(cell);
                    count++;
                }

                table.Rows.Add(cells);

                return;
            }

            // Only Cell elements, whitespace, comments and processing instructions may appear
            // inside a Row.
            while (this.m_controller.CurrentNode.Read())
            {
                switch (this.m_controller.CurrentNode.NodeType)
                {
                    case System.Xml.XmlNodeType.Element:

                        switch (this.m_controller.CurrentNode.Name)
                        {
                            case "Cell":

                                // A row may have fewer cells than the header declares but never
                                // more: with three columns a fourth Cell throws.
                                if (count >= table.Columns.Count)
                                {
                                    throw this.MakeXmlException("More \"Cell\"s present in \"Row\" than declarated in the table header.");
                                }

                                // The cell is built from the column master cell, which ties it to
                                // the column's width and settings.
                                cell = new BoxCell(table.Columns[count]);
                                // Row values are applied first, so that ProcessTableCell can then
                                // pass the cell's own values for the same cell.
                                this.m_controller.ProcessTableRow(cell, frameWidth, framePosition, innerMargin, align, style);
                                this.ProcessTableCell(cell);
                                cells.Add(cell);
                                ++count;
                                break;

                            default:
                                throw this.MakeXmlException(
                                    "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                    + ") in \"Row\".");
                        }

                        break;

                    case System.Xml.XmlNodeType.EndElement:

                        if (this.m_controller.CurrentNode.Name == "Row")
                        {
                            // Missing trailing cells are added empty: a row with one Cell in a
                            // table with three columns gets two more cells, giving three in all.
                            while (count < table.Columns.Count)
                            {
                                cell = new BoxCell(table.Columns[count]);
                                this.m_controller.ProcessTableRow(cell, frameWidth, framePosition, innerMargin, align, style);
                                cells.Add(cell);
                                ++count;
                            }

                            // The row is added only at its end tag, so a failure inside the row
                            // leaves table.Rows unchanged.
                            table.Rows.Add(cells);

                            return;
                        }

                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType + ") in \"Row\".");

                    case System.Xml.XmlNodeType.ProcessingInstruction:
                    case System.Xml.XmlNodeType.Comment:
                    case System.Xml.XmlNodeType.Whitespace:
                        break;

                    default:
                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType + ") in \"Row\".");
                }
            }

            throw this.MakeXmlException("Termination node for \"Row\" expected.");
        }

        /// <summary>
        /// Collects the numbered column attributes of a Table element into one dictionary per
        /// column. A name that starts with "Cell" and ends in digits is split into the property
        /// name and a 1-based column index. For example CellWidth1="50", CellAlign2="Left" and
        /// CellWidth2="" give [{CellWidth: "50"}, {CellAlign: "Left", CellWidth: ""}]. Names
        /// without trailing digits, such as CellFrames, are ignored, and every column from 1 to the
        /// highest index must have a CellWidth.
        /// </summary>
        private List<Dictionary<string, string>> GetTableColumnProperties(Dictionary<string, string> attribs)
        {
            List<Dictionary<string, string>> styleSets = new List<Dictionary<string, string>>();

            // A table without attributes has no columns; the resulting empty list is not an error.
            if (attribs == null)
            {
                return styleSets;
            }

            foreach (KeyValuePair<string, string> pair in attribs)
            {
                string key = pair.Key;

                // Attribute names from XmlReader are never empty in well-formed XML; this guard
                // just skips any that are.
                if ((key == null) || (key.Length == 0))
                {
                    continue;
                }

                int high = key.Length - 1;

                // The prefix test ignores case, so "cellwidth1" counts as well, and the per-column
                // dictionaries also use case-insensitive keys.
                if (key.StartsWith("Cell", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A name without a trailing digit is a table-wide property and is not assigned
                    // to a column.
                    if (!char.IsDigit(key[high]))
                    {
                        continue;
                    }

                    // Walks back from the last character to the first digit of the trailing
                    // number. For "CellAlign12", high goes from index 10 to 9, giving the number
                    // "12" and the property "CellAlign".
                    while (high > 0)
                    {
                        if ((high > 0) && char.IsDigit(key[high - 1]))
                        {
                            high--;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // An index with a leading zero is rejected, so both "CellWidth0" and
                    // "CellWidth01" throw.
                    if (key[high] == '0')
                    {
                        throw this.MakeXmlException("Invalid index of property \"" + key + "\" for \"Table\".");
                    }

                    // The number is changed to a 0-based list index; a number too large for int
                    // makes int.Parse throw OverflowException, which Process stores like any other
                    // failure.
                    int num = int.Parse(key.Substring(high), System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo)
                              - 1;

                    // The list is filled with nulls up to the index, so attributes can arrive in
                    // any order. A very large index therefore creates many empty slots, which the
                    // width check below then rejects.
                    for (int count = styleSets.Count; count <= num; count++)
                    {
                        styleSets.Add(null);
                    }

                    // Several properties for the same column share one dictionary, created the
                    // first time that index is seen.
                    Dictionary<string, string> current = styleSets[num];

                    if (current == null)
                    {
                        current = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                        styleSets[num] = current;
                    }

                    // The key keeps its prefix without the number, so CellAlign2 is stored under
                    // "CellAlign", the same name that GetTableColumnMasterCell asks for.
                    current[key.Substring(0, high)] = pair.Value;
                }
            }

            // Columns must be numbered without gaps and each must declare a width: with only
            // CellWidth1 and CellWidth3, slot 2 is null and the error asks for "CellWidth2".
            for (int count = 0; count < styleSets.Count; count++)
            {
                Dictionary<string, string> current = styleSets[count];

                // An empty CellWidth value passes this check; only a missing attribute fails.
                if (current == null || !current.ContainsKey("CellWidth"))
                {
                    string width = string.Format("CellWidth{0}", count + 1);

                    throw this.MakeXmlException("Missing property \"" + width + "\" for \"Table\".");
                }
            }

            return styleSets;
        }

        /// <summary>
        /// Builds the master cell for one column from that column's dictionary and hands its
        /// settings to the controller. An empty CellWidth gives -1; otherwise the width is parsed
        /// within [0 .. 10000000]. A missing frame position becomes Edges.None, while alignment and
        /// style stay null when absent.
        /// </summary>
        private BoxCell GetTableColumnMasterCell(TableCell table, Dictionary<string, string> attribs)
        {
            BoxCell baseCell = new BoxCell(table);

            // GetTableColumnProperties guarantees that CellWidth exists for every column, so this
            // Pick never returns null and Trim is safe.
            string widthValue = this.Pick(attribs, "CellWidth", null).Trim();
            double width = -1.0;

            // Only a width that is not blank is parsed; "  " counts as blank and keeps -1.
            if (widthValue != string.Empty)
            {
                // The default 0 is never used here because the attribute is known to be present.
                width = this.Pick(attribs, "CellWidth", 0, 0, 10000000.0);
            }

            // Column frame width defaults to 0 and must lie in [0 .. 100].
            double frameWidth = this.Pick(attribs, "CellFrameWidth", 0, 0, 100);
            IExtents innerMargin = this.PickExtents(attribs, "CellInnerMargin", 0, 100);
            // Unlike cells and rows, a column always passes a concrete frame position, so an
            // absent value is sent as Edges.None.
            Edges framePosition = this.FramePosition(this.Pick(attribs, "CellFramePosition", null), "CellFramePosition") ?? Edges.None;
            Alignment? align = this.Align(this.Pick(attribs, "CellAlign", null), "CellAlign");
            TextFormat? style = this.Style(this.Pick(attribs, "CellStyle", null), "CellStyle");

            // Column settings are applied before any Row is read, so every row cell created from
            // this master cell sees them.
            this.m_controller.ProcessTableColumn(baseCell, width, frameWidth, framePosition, innerMargin, align, style);

            return baseCell;
        }

        /// <summary>
        /// Handles a Table element. A box cell wraps the table cell and is linked after the current
        /// tail, followed by an empty endTable cell that becomes the new tail once the table is
        /// complete, so content after the table continues from there. Table-wide attributes go to
        /// the controller first, the columns are then built from the numbered Cell* attributes, and
        /// finally each Row child is parsed. Rows can only come after the columns exist, because
        /// ProcessRow creates its cells from table.Columns.
        /// </summary>
        private void ProcessTable()
        {
            // TableProperties: Inline, CellFrames, Width, FrameWidth, PreferredWidth, InnerMargin, OuterMargin, Style
            // InnerCell: TableColumn* + Row*

            Dictionary<string, string> attrs = this.CollectAttributes();
            string val;
            // Both new cells are constructed from the tail as it was before the table was linked
            // in.
            TextCell endTable = new TextCell(this.m_controller.CurrentCell);
            // The box is what gets linked into the outer chain; the table itself becomes its inner
            // cell.
            BoxCell boxCell = new BoxCell(this.m_controller.CurrentCell);
            TableCell table = new TableCell(boxCell);

            // Same flag rule as for Image: Inline="" sets it, any other value throws.
            val = this.Pick(attrs, "Inline", null);

            if ((val != null) && (val != string.Empty))
            {
                throw this.MakeXmlException("Node \"Table\" has property \"Inline\" with a non-empty value.");
            }

            // After the check above, val is either null or empty, so the comparison turns presence
            // into the flag.
            bool inline = val == string.Empty;

            // CellFrames defaults to Separate; the only values accepted, without regard to case,
            // are Separate and Overlap.
            val = this.Pick(attrs, "CellFrames", "Separate");

            if (!val.Equals("Overlap", StringComparison.InvariantCultureIgnoreCase)
                && !val.Equals("Separate", StringComparison.InvariantCultureIgnoreCase))
            {
                throw this.MakeXmlException("Node \"Table\" has property \"CellFrames\" with a value that is neither \"Separate\" nor \"Overlap\".");
            }

            // Only Overlap switches the flag on; Separate leaves it off.
            bool overlap = val.Equals("Overlap", StringComparison.InvariantCultureIgnoreCase);

            double frameWidth = this.Pick(attrs, "FrameWidth", 0, 0, 100);
            // The default -1 lies below the allowed minimum of 0 and marks "not given"; it is
            // passed on as null, so PreferredWidth="200" gives 200 and no attribute gives null.
            double prefWidth = this.Pick(attrs, "PreferredWidth", -1.0, 0.0, double.MaxValue);
            IExtents outerMargin = this.PickExtents(attrs, "OuterMargin", 0, 0, 100);
            IExtents innerMargin = this.PickExtents(attrs, "InnerMargin", 0, 0, 100);

            // The controller receives the table settings before the box is linked and before any
            // column or row exists.
            this.m_controller.ProcessTable(
                table,
                boxCell,
                frameWidth,
                outerMargin,
                innerMargin,
                inline,
                overlap,
                (prefWidth < 0.0) ? (double?)null : prefWidth);

            // The box is joined to its table and to the closing marker before being linked after
            // the outer tail.
            boxCell.InnerCell = table;
            // endTable follows the box directly, so the outer chain runs tail, box, endTable.
            boxCell.Next = endTable;
            // CurrentCell is still the outer tail at this point; the box is linked after it.
            this.m_controller.CurrentCell.Next = boxCell;
            // While rows are being parsed there is no outer tail; each Cell starts its own content
            // chain under its box cell.
            this.m_controller.CurrentCell = null;

            // Column attributes are read from the same dictionary as the table attributes; errors
            // in numbering or missing widths surface here, after the box is already linked.
            List<Dictionary<string, string>> tableColumnProps = this.GetTableColumnProperties(attrs);
            int count;

            // Column indices match list positions, so Columns[i] describes the (i+1)th Cell of
            // every row.
            for (count = 0; count < tableColumnProps.Count; count++)
            {
                // the table needs to respect all of column definition
                table.Columns.Add(this.GetTableColumnMasterCell(table, tableColumnProps[count]));
            }

            // A self-closing table has columns but no rows, and the outer chain continues from
            // endTable.
            if (this.m_controller.CurrentNode.IsEmptyElement)
            {
                // compatibility with older XmlReader
                this.m_controller.CurrentCell = endTable;
                return;
            }

            // Only Row elements, whitespace, comments and processing instructions may appear
            // inside a Table.
            while (this.m_controller.CurrentNode.Read())
            {
                switch (this.m_controller.CurrentNode.NodeType)
                {
                    case System.Xml.XmlNodeType.Element:

                        switch (this.m_controller.CurrentNode.Name)
                        {
                            // Each Row is parsed completely, up to its own end tag, before this
                            // loop reads on.
                            case "Row":
                                this.ProcessRow(table);
                                break;

                            default:
                                throw this.MakeXmlException(
                                    "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                    + ") in \"Table\".");
                        }

                        break;

                    case System.Xml.XmlNodeType.EndElement:

                        if (this.m_controller.CurrentNode.Name == "Table")
                        {
                            // Making endTable the tail lets the content that follows the table
                            // join the outer chain after it.
                            this.m_controller.CurrentCell = endTable;
                            return;
                        }
                        else
                        {
                            throw this.MakeXmlException(
                                "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                + ") in \"Table\".");
                        }

                    case System.Xml.XmlNodeType.ProcessingInstruction:
                    case System.Xml.XmlNodeType.Comment:
                    case System.Xml.XmlNodeType.Whitespace:
                        break;

                    default:
                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType + ") in \"Table\".");
                }
            }

            throw this.MakeXmlException("Termination node for \"Table\" expected.");
        }

        /// <summary>
        /// Handles a Span element. Two text cells are created: newSpan, which receives face, size
        /// and style from the controller and is linked after the current tail, and endSpan, which
        /// closes the span. The content is chained after newSpan; at the end tag, endSpan is linked
        /// after the last content cell and becomes the tail, so text after the span follows it.
        /// </summary>
        private void ProcessSpan()
        {
            // SpanProperties: Face, Size, Style
            // InnerCell: Sequence of characters and tags

            Dictionary<string, string> attrs = this.CollectAttributes();
            // Built from the tail as it was before the span, while newSpan below is built from
            // endSpan itself.
            TextCell endSpan = new TextCell(this.m_controller.CurrentCell);
            // The constructor argument is endSpan, not the current tail.
            TextCell newSpan = new TextCell(endSpan);
            string face = this.Pick(attrs, "Face", null);
            // Size defaults to 0 as "not given"; a value written in the element must lie in [0.1
            // .. 100].
            double size = this.Pick(attrs, "Size", 0, 0.1, 100);
            // An absent Style gives null and a blank Style gives TextFormat.Default, so Style=""
            // is not the same as leaving it out.
            TextFormat? style = this.Style(this.Pick(attrs, "Style", null), "Style");

            // The formatting reaches the controller before newSpan is linked and before any
            // content is read.
            this.m_controller.ProcessSpan(newSpan, face, size, style);
            this.m_controller.CurrentCell.Next = newSpan;
            this.m_controller.CurrentCell = newSpan;

            // A self-closing span still gets its closing cell, so the chain is tail, newSpan,
            // endSpan.
            if (this.m_controller.CurrentNode.IsEmptyElement)
            {
                // compatibility with older XmlReader
                this.m_controller.CurrentCell.Next = endSpan;
                this.m_controller.CurrentCell = endSpan;
                return;
            }

            while (this.m_controller.CurrentNode.Read())
            {
                switch (this.m_controller.CurrentNode.NodeType)
                {
                    // Whitespace is stored as text like any other characters, because Process
                    // turns off IgnoreWhitespace; spaces between words and tags are therefore
                    // kept.
                    case System.Xml.XmlNodeType.Text:
                    case System.Xml.XmlNodeType.Whitespace:
                        Cell cell = new TextCell(this.m_controller.CurrentCell, this.m_controller.CurrentNode.Value);

                        this.m_controller.CurrentCell.Next = cell;
                        this.m_controller.CurrentCell = cell;
                        break;

                    case System.Xml.XmlNodeType.Element:

                        switch (this.m_controller.CurrentNode.Name)
                        {
                            case "Table":
                                this.ProcessTable();
                                break;

                            case "Span":
                                this.ProcessSpan();
                                break;

                            case "Newline":
                                this.ProcessNewline();
                                break;

                            case "Image":
                                this.ProcessImage();
                                break;

                            default:
                                throw this.MakeXmlException(
                                    "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                    + ") in \"Span\".");
                        }

                        break;

                    case System.Xml.XmlNodeType.EndElement:

                        if (this.m_controller.CurrentNode.Name == "Span")
                        {
                            // The closing cell goes after the last content cell, which may be a
                            // nested element's own closing cell.
                            this.m_controller.CurrentCell.Next = endSpan;
                            this.m_controller.CurrentCell = endSpan;
                            return;
                        }
                        else
                        {
                            throw this.MakeXmlException(
                                "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                + ") in \"Span\".");
                        }

                    case System.Xml.XmlNodeType.ProcessingInstruction:
                    case System.Xml.XmlNodeType.Comment:
                        break;

                    default:
                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                            + ") in \"Span\".");
                }
            }

            throw this.MakeXmlException("Termination node for \"Span\" expected.");
        }

        /// <summary>
        /// Handles the root CellRendering element and returns the root box cell. Version must be
        /// exactly "2.0"; the comparison is case-sensitive and plain text, so "2" or "2.00" fails.
        /// The root cell takes the base font and starts left/top aligned, and the controller then
        /// applies Face and Size. Content is chained after an empty head text cell stored as the
        /// root's InnerCell.
        /// </summary>
        private BoxCell ProcessCellRendering()
        {
            // RenderingProperties: Version, Face, Size
            // InnerCell: Sequence of characters and tags

            Dictionary<string, string> attrs = this.CollectAttributes();

            // A missing Version gives the empty default here and fails the same test as a wrong
            // one.
            if (this.Pick(attrs, "Version", string.Empty) != "2.0")
            {
                throw this.MakeXmlException("Node \"CellRendering\" has no property \"Version\" or is has the wrong value.");
            }

            // This is the only place the base font is used; every other cell is built from an
            // existing cell.
            BoxCell rendering = new BoxCell(this.m_basefont);
            // This alignment is set before ProcessCellRendering is called, so the controller sees
            // it and may change it.
            rendering.Alignment = Alignment.Left | Alignment.Top;

            string face = this.Pick(attrs, "Face", null);
            // Size defaults to 0 as "not given" and must lie in [0.1 .. 100] when present.
            double size = this.Pick(attrs, "Size", 0, 0.1, 100);

            this.m_controller.ProcessCellRendering(rendering, face, size);

            // A self-closing root returns a cell with no InnerCell.
            if (this.m_controller.CurrentNode.IsEmptyElement)
            {
                // compatibility with older XmlReader
                return rendering;
            }

            // The empty head cell gives the content loop and the nested handlers a tail to link
            // after from the start.
            TextCell cell = new TextCell(rendering);

            rendering.InnerCell = cell;
            // The tail starts at the head cell; text and nested elements are appended from here
            // on.
            this.m_controller.CurrentCell = cell;

            while (this.m_controller.CurrentNode.Read())
            {
                switch (this.m_controller.CurrentNode.NodeType)
                {
                    case System.Xml.XmlNodeType.Text:
                    case System.Xml.XmlNodeType.Whitespace:
                        Cell cell2 = new TextCell(this.m_controller.CurrentCell, this.m_controller.CurrentNode.Value);

                        this.m_controller.CurrentCell.Next = cell2;
                        this.m_controller.CurrentCell = cell2;
                        break;

                    case System.Xml.XmlNodeType.Element:

                        switch (this.m_controller.CurrentNode.Name)
                        {
                            case "Table":
                                this.ProcessTable();
                                break;

                            case "Span":
                                this.ProcessSpan();
                                break;

                            case "Newline":
                                this.ProcessNewline();
                                break;

                            case "Image":
                                this.ProcessImage();
                                break;

                            default:
                                throw this.MakeXmlException(
                                    "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                    + ") in \"CellRendering\".");
                        }

                        break;

                    case System.Xml.XmlNodeType.EndElement:

                        // Returning on the end tag leaves the reader on it, so Process can check
                        // what follows the root.
                        if (this.m_controller.CurrentNode.Name == "CellRendering")
                        {
                            return rendering;
                        }
                        else
                        {
                            throw this.MakeXmlException(
                                "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                + ") in \"CellRendering\".");
                        }

                    case System.Xml.XmlNodeType.ProcessingInstruction:
                    case System.Xml.XmlNodeType.Comment:
                        break;

                    default:
                        throw this.MakeXmlException(
                            "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                            + ") in \"CellRendering\".");
                }
            }

            throw this.MakeXmlException("Termination node for \"CellRendering\" expected.");
        }

        /// <summary>
        /// Runs one complete parse of the given reader. Nodes before the root such as the XML
        /// declaration, doctype, comments and whitespace are skipped, and the first element must be
        /// CellRendering; after that element only comments, processing instructions and whitespace
        /// may follow. Any exception becomes ResultException with Result cleared. The text reader
        /// is always closed at the end.
        /// </summary>
        private void Process(TextReader textReader)
        {
            // Both outputs are cleared first so that a failure cannot leave the result of an
            // earlier run visible.
            this.Result = null;
            this.ResultException = null;

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();

                settings.CheckCharacters = true;
                // With CloseInput off, the XmlReader does not close the text reader itself; the
                // finally block below does.
                settings.CloseInput = false;
                // Comments and processing instructions are removed by the reader, so the handlers
                // mostly see elements, text and whitespace.
                settings.IgnoreComments = true;
                settings.IgnoreProcessingInstructions = true;
                // Whitespace nodes are kept on purpose: Span, Cell and the root turn them into
                // text cells, while the other handlers skip them.
                settings.IgnoreWhitespace = false;
                // No schema validation runs; the checks in the element handlers are the only
                // structure checks made.
                settings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;

                // Every handler reads from this one reader through the controller, so each handler
                // leaves it on its own end tag for the caller to continue.
                this.m_controller.CurrentNode = XmlReader.Create(textReader, settings);

                // A document with no element at all just ends this loop and leaves both Result and
                // ResultException null.
                while (this.m_controller.CurrentNode.Read())
                {
                    switch (this.m_controller.CurrentNode.NodeType)
                    {
                        case System.Xml.XmlNodeType.Element:

                            if (this.m_controller.CurrentNode.Name == "CellRendering")
                            {
                                BoxCell result = this.ProcessCellRendering();

                                // Reduce is applied to the whole tree before it is published as
                                // Result.
                                result.Reduce();
                                this.Result = result;
                                // Result is already set at this point; if trailing content throws,
                                // the catch block clears it again.
                                while (this.m_controller.CurrentNode.Read())
                                {
                                    switch (this.m_controller.CurrentNode.NodeType)
                                    {
                                        case System.Xml.XmlNodeType.ProcessingInstruction:
                                        case System.Xml.XmlNodeType.Comment:
                                        case System.Xml.XmlNodeType.Whitespace:
                                            break;

                                        default:
                                            throw this.MakeXmlException(
                                                "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                                + ") after CellRendering node.");
                                    }
                                }

                                // This break leaves the switch; the outer loop's next Read returns
                                // false at the end of input and the parse ends.
                                break;
                            }
                            else
                            {
                                throw this.MakeXmlException(
                                    "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType
                                    + ") in root context.");
                            }

                        // Nodes of the prolog and whitespace between top-level nodes are accepted
                        // and ignored.
                        case System.Xml.XmlNodeType.ProcessingInstruction:
                        case System.Xml.XmlNodeType.Comment:
                        case System.Xml.XmlNodeType.Document:
                        case System.Xml.XmlNodeType.DocumentType:
                        case System.Xml.XmlNodeType.DocumentFragment:
                        case System.Xml.XmlNodeType.Whitespace:
                        case System.Xml.XmlNodeType.XmlDeclaration:
                            break;

                        // Top-level text, CDATA or entity references throw, as does any node kind
                        // not listed above.
                        case System.Xml.XmlNodeType.Attribute:
                        case System.Xml.XmlNodeType.Text:
                        case System.Xml.XmlNodeType.CDATA:
                        case System.Xml.XmlNodeType.EntityReference:
                        case System.Xml.XmlNodeType.Entity:
                        case System.Xml.XmlNodeType.Notation:
                        default:
                            throw this.MakeXmlException(
                                "Unexpected node \"" + this.m_controller.CurrentNode.Name + "\"(" + this.m_controller.CurrentNode.NodeType + ") in root context.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is stored and none is rethrown, so Process itself does not throw
                // for failures raised inside this try block.
                this.Result = null;
                this.ResultException = e;
            }
            finally
            {
                // Failures while closing the reader are ignored, so a closing error cannot replace
                // the stored result or exception.
                try
                {
                    textReader.Close();
                    textReader.Dispose();
                }
                catch
                {
                    // ignored
                }
            }
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Parses markup held in a string. A null source makes the StringReader constructor throw
        /// ArgumentNullException out of this method, before Process runs.
        /// </summary>
        internal void ProcessText(string source)
        {
            TextReader stream = new StringReader(source);

            this.Process(stream);
        }

        internal void ProcessFile(string filename)
        {
            // Reads the file with byte order mark detection and UTF-8 as the fallback. A missing
            // or unreadable file makes the StreamReader constructor throw here, before Process
            // runs, so that exception reaches the caller instead of ResultException.
            StreamReader stream = new StreamReader(filename, true);

            this.Process(stream);
        }

        internal void ProcessFile(string filename, Encoding encoding)
        {
            // Uses the given encoding unless a byte order mark in the file names a different one;
            // failures to open the file also throw here, outside the parse.
            StreamReader stream = new StreamReader(filename, encoding, true);

            this.Process(stream);
        }

        #endregion
    }
}
