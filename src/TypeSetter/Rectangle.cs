/*
 * Rectangle kept as left, top, right and bottom edges behind a swappable implementation. The
 * implementation is either one shared read-only empty instance or a private mutable
 * StandardImplementation. Every mutator first checks whether the value really changes. Only then
 * does it swap the shared empty instance for a fresh zeroed StandardImplementation and write, so
 * untouched empty rectangles keep sharing one object. Equality, hashing and text output go to
 * whichever implementation is current.
 */
namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    using System;
    using System.Globalization;
    using System.Text;

    internal class Rectangle : IRectangle {
        // -- Interface --

        #region Implementation based on various Rectangle properties

        /// <summary>
        /// private ctor to enforce interface utilization
        /// </summary>
        private Rectangle() {
        }

        /// <summary>
        /// A source that is a Rectangle still on the shared empty implementation yields another
        /// empty-backed rectangle. Anything else, even a void IRectangle of another type, has its
        /// four edges copied into a new StandardImplementation.
        /// </summary>
        internal static Rectangle CreateFrom(IRectangle source) {
            var result = new Rectangle();
            var rectangle = source as Rectangle;
            if (rectangle != null && rectangle.m_implementation == m_empty) {
                result.m_implementation = m_empty;
                return result;
            } 
            result.m_implementation = new StandardImplementation(source);
            return result;
        }

        internal static Rectangle CreateEmpty() {
            return new Rectangle() {m_implementation = m_empty};
        }

        public double Left {
            get {
                return m_implementation.Left;
            }
            set {
                // The comparison keeps no-op writes from creating storage, so setting Left to 0 on
                // an empty rectangle leaves it empty. The swap must come before the write because
                // the empty implementation throws on non-zero values.
                if (this.Left != value) {
                    if (this.m_implementation == m_empty) {
                        this.m_implementation = new StandardImplementation(m_empty);
                    }
                    this.m_implementation.Left = value;
                }
            }
        }
        public double Right {
            get {
                return m_implementation.Right;
            }
            set {
                if (this.Right != value) {
                    if (this.m_implementation == m_empty) {
                        this.m_implementation = new StandardImplementation(m_empty);
                    }
                    this.m_implementation.Right = value;
                }
            }
        }
        public double Top {
            get {
                return m_implementation.Top;
            }
            set {
                if (this.Top != value) {
                    if (this.m_implementation == m_empty) {
                        this.m_implementation = new StandardImplementation(m_empty);
                    }
                    this.m_implementation.Top = value;
                }
            }
        }
        public double Bottom {
            get {
                return m_implementation.Bottom;
            }
            set {
                if (this.Bottom != value) {
                    if (this.m_implementation == m_empty) {
                        this.m_implementation = new StandardImplementation(m_empty);
                    }
                    this.m_implementation.Bottom = value;
                }
            }
        }

        public double Width {
            get {
                return m_implementation.Width;
            }
            set {
                // Width is applied by moving Right from the current Left, e.g. Left 10 with Width
                // 5 gives Right 15; Height moves Bottom the same way.
                if (this.Width != value) {
                    if (this.m_implementation == m_empty) {
                        this.m_implementation = new StandardImplementation(m_empty);
                    }
                    this.m_implementation.Width = value;
                }
            }
        }
        public double Height {
            get {
                return m_implementation.Height;
            }
            set {
                if (this.Height != value) {
                    if (this.m_implementation == m_empty) {
                        this.m_implementation = new StandardImplementation(m_empty);
                    }
                    this.m_implementation.Height = value;
                }
            }
        }

        public bool Void {
            get {
                return m_implementation.Void;
            }
        }

        /// <summary>
        /// Zero offsets are skipped, so an empty rectangle stays empty. Otherwise storage is
        /// created and all four edges shift.
        /// </summary>
        public void Relocate(double toRight, double down) {
            if (toRight != 0 || down != 0) {
                if (this.m_implementation == m_empty) {
                    this.m_implementation = new StandardImplementation(m_empty);
                }
                m_implementation.Relocate(toRight, down);
            }
        }

        /// <summary>
        /// Grows on both sides: Extend(2, 1) on L=10 R=20 T=0 B=5 gives L=8 R=22 T=-1 B=6, so width
        /// grows by 4 and height by 2. Negative halves shrink it.
        /// </summary>
        public void Extend(double halfWidth, double halfHeight) {
            if (halfWidth != 0 || halfHeight != 0) {
                if (this.m_implementation == m_empty) {
                    this.m_implementation = new StandardImplementation(m_empty);
                }
                m_implementation.Extend(halfWidth, halfHeight);
            }
        }

        // inherited via object
        public override int GetHashCode() {
            return m_implementation.GetHashCode();
        }

        public bool Equals(IRectangle other) {
            // Comparison is left to the current state, so an empty rectangle equals any void
            // rectangle at the origin.
            return m_implementation.Equals(other);
        }

        // inherited via object
        public override bool Equals(object obj) {
            return m_implementation.Equals(obj);
        }

        public override string ToString() {
            return m_implementation.ToString();
        }
        #endregion

        #region Implementations

        /// <summary>
        /// Either the shared m_empty object or a StandardImplementation owned by this rectangle
        /// alone.
        /// </summary>
        IRectangle m_implementation;

        /// <summary>
        /// One instance for all empty rectangles; the mutators and CreateFrom tell the empty state
        /// apart by reference comparison with it.
        /// </summary>
        static IRectangle m_empty = new EmptyImplementation();

        /// <summary>
        /// Empty rectangle - everything remains read-only
        /// </summary>
        class EmptyImplementation : IRectangle {

            /// <summary>
            /// Raised for any non-zero change, so one rectangle can never alter the shared
            /// instance.
            /// </summary>
            void ThrowEmpty() {
                throw new NotSupportedException("The \'Empty\' implementation doesn't allow any change.");
            }

            // setting zero is considered a no-op
            void ThrowEmpty(double value) {
                if (value != 0 )
                    ThrowEmpty();
            }

            public double Left { get { return 0; } set { ThrowEmpty(value); } }
            public double Right { get { return 0; } set { ThrowEmpty(value); } }
            public double Top { get { return 0; } set { ThrowEmpty(value); } }
            public double Bottom { get { return 0; } set { ThrowEmpty(value); } }

            public double Width { get { return 0; } set { ThrowEmpty(value); } }
            public double Height { get { return 0; } set { ThrowEmpty(value); } }

            public bool Void { get { return true; } }  // there is no way to set this property anyway

            public void Relocate(double toRight, double down) {
                ThrowEmpty(toRight);
                ThrowEmpty(down);
            }

            public void Extend(double halfWidth, double halfHeight) {
                ThrowEmpty(halfWidth);
                ThrowEmpty(halfHeight);
            }

            public override int GetHashCode() {
                return 4 * Top.GetHashCode(); // non-overflow
            }

            public bool Equals(IRectangle other) {
                // Equal to any void rectangle whose Left and Top are 0, whatever its type.
                return other != null && other .Void && other.Left == 0 && other.Top == 0;
            }

            public override bool Equals(object obj) {
                return Equals(obj as IRectangle);
            }

            public override string ToString() {
                return "{}";
            }
        }

        class StandardImplementation : IRectangle {
            /// <summary>
            /// Copies only the four edges; Width and Height are derived from them.
            /// </summary>
            internal StandardImplementation(IRectangle source) {
                this.Left = source.Left;
                this.Right = source.Right;
                this.Top = source.Top;
                this.Bottom = source.Bottom;
            }

            public double Left { get; set; }
            public double Right { get; set; }
            public double Top { get; set; }
            public double Bottom { get; set; }

            public double Width {
                get { return Right - Left; }
                set { Right = Left + value; }
            }
            public double Height {
                get { return Bottom - Top; }
                set { Bottom = Top + value; }
            }

            /// <summary>
            /// Both sizes must be zero, so a line with width 0 and height 3 is not void.
            /// </summary>
            public bool Void { get { return Width == 0 && Height == 0; } }

            public void Relocate(double toRight, double down) {
                Left += toRight;
                Right += toRight;
                Top += down;
                Bottom += down;
            }

            public void Extend(double halfWidth, double halfHeight) {
                Left -= halfWidth;
                Right += halfWidth;
                Top -= halfHeight;
                Bottom += halfHeight;
            }

            /// <summary>
            /// Sums the hashes of the same four edges that Equals compares exactly, so equal
            /// rectangles hash alike.
            /// </summary>
            public override int GetHashCode() {
                return Top.GetHashCode() + Left.GetHashCode() + Bottom.GetHashCode() + Right.GetHashCode();
            }

            public bool Equals(IRectangle other) {
                return other != null
                    && this.Top == other.Top
                    && this.Left == other.Left
                    && this.Bottom == other.Bottom
                    && this.Right == other.Right;
            }

            public override bool Equals(object obj) {
                return Equals(obj as IRectangle);
            }

            /// <summary>
            /// Prints left, top, width and height with three decimals in invariant culture, each
            /// left-aligned in eight columns, e.g. "L=1.500    T=0.000" and so on.
            /// </summary>
            public override string ToString() {
                var builder = new StringBuilder();
                builder.Append('{');
                builder.AppendFormat(
                    CultureInfo.InvariantCulture.NumberFormat,
                    "L={0,-8:F3} T={1,-8:F3} W={2,-8:F3} H={3,-8:F3}", Left, Top, Width, Height);
                builder.Append('}');
                return builder.ToString();
            }
        }
        #endregion // Implementations
    }

} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
