using System;
using System.Globalization;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Imaging;
using Brimerel.Framework.DataProcessing.DataTypes;

namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    #region class Frame
    //! Represents a rectangle together with some extents - for example width or height of a cell in the presence of a frame.
    /*! A frame either uses the shared, unchangeable empty implementation or a standard implementation
        holding positions and the 4 extents. The first change of a value turns an empty frame into a standard one.

        \sa \ref PageLayout */
    //!@{
    internal class Frame : IFrame
    {
        #region fields

        //! The actual implementation object.
        private IFrame m_implementation;

        #endregion

        #region factory methods

        private Frame()
        {
        }

        //! The factory.
        /*!
            No default instance is created so the only way to create new instances
            is by CreateFrom(IFrame) (copying the state from some existing instance)
            or CreateFrom(double) assigning a uniform size to all 4 extents.
            The extents can be treated individually by the properties of this class.
            \param[in] source The frame from which the size and all extent widths are copied.
            \return The instance created.
            \sa CreateFrom(double)
        */
        internal static Frame CreateFrom(IFrame source)
        {
            Frame instance = new Frame();
            Frame sourceFrame = source as Frame;
            // Only a Frame that holds the shared empty implementation keeps sharing it. Any other
            // source, including a non-Frame IFrame with zero values, gets its own standard
            // implementation.
            if (sourceFrame != null && sourceFrame.m_implementation == m_empty)
            {
                instance.m_implementation = m_empty;
            }
            else
            {
                instance.m_implementation = new StandardImplementation(source);
            }
            return instance;
        }

        //! The factory to create frames with a specified uniform extent, with size 0 and with no absolute coordinates set.
        /*!
            No default instance is created so the only way to create new instances
            is by CreateFrom(IFrame) or CreateFrom(double) assigning a uniform size
            to all 4 extents. The extents can be treated individually by the properties of this class.
            \param[in] size The value assigned to All extent value.
            \return The instance created.
            \sa CreateFrom(IFrame)
         */
        internal static Frame CreateFrom(double size)
        {
            Frame instance = new Frame();
            // Zero or negative sizes both map to the shared empty implementation, so a negative
            // size never reaches the extents.
            if (size <= 0)
            {
                instance.m_implementation = m_empty;
            }
            else
            {
                instance.m_implementation = new StandardImplementation(size);
            }
            return instance;
        }

        #endregion

        #region interface IRectangle

        //! Gets/sets the left position of this rectangle.
        /*!
             There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
             only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
             All ascending coordinates are defined always to the right or to the bottom.
         */
        public double Left
        {
            get
            {
                return m_implementation.Left;
            }

            set
            {
                // The value is compared before promotion, so assigning a value a frame already has
                // never allocates. In particular, writing 0 to an empty frame stays on the shared
                // instance and never reaches its throwing setter.
                if (Left != value)
                {
                    // The empty implementation is shared by every empty frame and rejects non-zero
                    // values. A frame must therefore get its own standard copy before the first
                    // real change.
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.Left = value;
                }
            }
        }

        //! Gets/sets the right position of this rectangle.
        /*!
             There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
             only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
             All ascending coordinates are defined always to the right or to the bottom.
         */
        public double Right
        {
            get
            {
                return m_implementation.Right;
            }

            set
            {
                if (Right != value)
                {
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.Right = value;
                }
            }
        }

        //! Gets/sets the top position of this rectangle.
        /*!
             There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
             only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
             All ascending coordinates are defined always to the right or to the bottom.
         */
        public double Top
        {
            get
            {
                return m_implementation.Top;
            }

            set
            {
                if (Top != value)
                {
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.Top = value;
                }
            }
        }

        //! Gets/sets the bottom position of this rectangle.
        /*!
             There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
             only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
             All ascending coordinates are defined always to the right or to the bottom.
         */
        public double Bottom
        {
            get
            {
                return m_implementation.Bottom;
            }

            set
            {
                if (Bottom != value)
                {
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.Bottom = value;
                }
            }
        }

        //! Gets/sets the width, measured between the left and right positions of this rectangle.
        /*!
            Any change to width or height sets the corresponding right or bottom position.
            \sa Left
            \sa Right
            \sa Top
            \sa Bottom
         */
        public double Width
        {
            get
            {
                return m_implementation.Width;
            }

            set
            {
                if (Width != value)
                {
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.Width = value;
                }
            }
        }

        //! Gets/sets the height, measured between the top and bottom positions of this rectangle.
        /*!
            Any change to width or height sets the corresponding right or bottom position.
            \sa Left
            \sa Right
            \sa Top
            \sa Bottom
      */
        public double Height
        {
            get
            {
                return m_implementation.Height;
            }

            set
            {
                if (Height != value)
                {
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.Height = value;
                }
            }
        }

        //! Returns true if the width and height of this rectangle is zero, otherwise false.
        public bool Void
        {
            get
            {
                return m_implementation.Void;
            }
        }

        //! Change the rectangle relative to its current position by adding given offsets to all its positions.
        /*!
          \param[in] toRight The width is added to both - left and right position of this frame.
          \param[in] down The height is added to both - top and bottom position of this frame.
          \sa Left
          \sa Right
          \sa Top
          \sa Bottom
         */
        public void Relocate(double toRight, double down)
        {
            // A zero offset is a no-op and must not promote an empty frame, which would end the
            // sharing of the empty instance.
            if (toRight != 0 || down != 0)
            {
                if (m_implementation == m_empty)
                {
                    m_implementation = new StandardImplementation(m_empty);
                }
                m_implementation.Relocate(toRight, down);
            }
        }

        //! Outset this rectangle with given margins.
        /*!
          \param[in] halfWidth The positively or negatively value added to the Left and the value added to the Right position of this frame.
          \param[in] halfHeight The positively or negatively added to the Top and the value added to the Bottom position of this frame.
          \sa Left
          \sa Right
          \sa Top
          \sa Bottom
         */
        public void Extend(double halfWidth, double halfHeight)
        {
            // The frame grows by halfWidth on both the left and the right, so its width grows by 2
            // * halfWidth. For example, Extend(5, 0) on a frame from 10 to 110 gives a frame from
            // 5 to 115.
            if (halfWidth != 0 || halfHeight != 0)
            {
                if (m_implementation == m_empty)
                {
                    m_implementation = new StandardImplementation(m_empty);
                }
                m_implementation.Extend(halfWidth, halfHeight);
            }
        }

        #endregion

        #region interface IExtents

        //! Returns true if all extents are zero.
        public bool Invisible
        {
            get
            {
                return m_implementation.Invisible;
            }
        }

        //! Gets/sets all extents values at once.
        /*!
         *  Returns -1 if the extents differ. Any extent can be addressed individually by TopExtent, LeftExtent, etc.
                      \sa TopExtent
                      \sa LeftExtent
                      \sa BottomExtent
                      \sa RightExtent
        */
        public double All
        {
            get
            {
                return m_implementation.All;
            }

            set
            {
                if (All != value)
                {
                    // All returns -1 when the extents differ, so assigning -1 to such a frame is
                    // skipped here as unchanged.
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.All = value;
                }
            }
        }

        //! Gets/sets the canonical extent value at the top edge of the frame.
        /*!
            There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
            only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
            All ascending coordinates are defined always to the right or to the bottom.
        */
        public double TopExtent
        {
            get
            {
                return m_implementation.TopExtent;
            }

            set
            {
                if (TopExtent != value)
                {
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.TopExtent = value;
                }

            }
        }

        //! Gets/sets the canonical extent value at the bottom edge of the frame.
        /*!
                There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
                only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
                All ascending coordinates are defined always to the right or to the bottom.
        */
        public double BottomExtent
        {
            get
            {
                return m_implementation.BottomExtent;
            }

            set
            {
                if (BottomExtent != value)
                {
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.BottomExtent = value;
                }
            }
        }

        //! Gets/sets the canonical extent value at the left edge of the frame.
        /*!
                There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
                only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
                All ascending coordinates are defined always to the right or to the bottom.
        */
        public double LeftExtent
        {
            get
            {
                return m_implementation.LeftExtent;
            }

            set
            {
                if (LeftExtent != value)
                {
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.LeftExtent = value;
                }
            }
        }

        //! Gets/sets the canonical extent value at the right edge of the frame.
        /*!
                There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
                only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
                All ascending coordinates are defined always to the right or to the bottom.
        */
        public double RightExtent
        {
            get
            {
                return m_implementation.RightExtent;
            }

            set
            {
                if (RightExtent != value)
                {
                    if (m_implementation == m_empty)
                    {
                        m_implementation = new StandardImplementation(m_empty);
                    }
                    m_implementation.RightExtent = value;
                }
            }
        }

        //! Gets the sum of the left and right extents.
        public double HorizontalExtents
        {
            get
            {
                return m_implementation.HorizontalExtents;
            }
        }

        //! Gets the sum of the top and the bottom extents.
        public double VerticalExtents
        {
            get
            {
                return m_implementation.VerticalExtents;
            }
        }
        #endregion

        #region object overrides

        //! Gets a hash code for this \c Frame instance.
        /*!
            \return Returns the hash code of the underlying implementation.
        */
        public override int GetHashCode()
        {
            // Delegating keeps hashing consistent with Equals, which also delegates to the same
            // implementation.
            return m_implementation.GetHashCode();
        }

        //! Tests for equality of this instance with another instance of this class.
        /*!
            \param[in] other The instance to be compared with this instance.
            \return True if both instances possess equal data sets in all fields, otherwise false.
         */
        public bool Equals(IFrame other)
        {
            // Equality depends on the values, not on which implementation holds them. An empty
            // frame equals a standard frame that is void and invisible.
            return m_implementation.Equals(other);
        }

        //! Tests for equality of this instance with another instance with the \c IRectangle interface.
        /*!
            \param[in] other The instance to be compared with this instance.
            \return True if both instances possess equal positions, otherwise false.
         */
        public bool Equals(IRectangle other)
        {
            return m_implementation.Equals(other);
        }

        //! Tests for equality of this instance with another instance with the \c IExtents interface.
        /*!
            \param[in] other The instance to be compared with this instance.
            \return True if both instances possess equal extents, otherwise false.
         */
        public bool Equals(IExtents other)
        {
            return m_implementation.Equals(other);
        }

        //! General purpose equality comparer for this instance
        /*!
        \param[in] obj Instance to be compared with this instance.
        \return True if \c obj is an \c IFrame with equal data, otherwise false.
        */
        public override bool Equals(object obj)
        {
            return m_implementation.Equals(obj);
        }

        //! Returns a readable string all internal values of this instance as a single pair of braces.
        /*!
            For empty frames and frames with zero extents {} is returned. If all extents are equal,
            the common value is written once instead of all 4 extents.

            {L=10 T=20 W=100 H= 100; T=3, L=3, B=3, R=30}
            {L=10 T=20 W=100 H= 100; 30}
        */
        public override string ToString()
        {
            return m_implementation.ToString();
        }
        #endregion

        #region singleton instance
        //! A reference to a singleton \c Empty instance that is constant and unchangeable.
        private static IFrame m_empty = new EmptyImplementation();
        #endregion

        #region implementation classes

        //! Empty rectangle with zero size and zero extents.
        /*! All positions and extents are always zero. Assigning any non-zero value throws a \c NotSupportedException,
            assigning zero is accepted without effect.
         */
        private class EmptyImplementation : IFrame
        {
            #region implementation helpers

            //! Helper to overcome code duplication for trhowing an exceptopn to discriminate change attempts.
            private void ThrowEmpty()
            {
                throw new NotSupportedException("The 'Empty' implementation doesn't allow any change.");
            }

            //! Helper to overcome code duplication for trhowing an exceptopn to discriminate change attempts if the value set is not zero.
            private void ThrowEmpty(double value)
            {
                // Writing zero is accepted silently so that callers resetting a value to zero need
                // not know whether the frame is empty.
                if (value != 0.0)
                {
                    this.ThrowEmpty();
                }
            }

            #endregion

            #region interface IRectangle

            //! Returns always zero.
            public double Left
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Returns always zero.
            public double Right
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Returns always zero.
            public double Top
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Returns always zero.
            public double Bottom
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Returns always zero.
            public double Width
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Returns always zero.
            public double Height
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Returns always true
            public bool Void
            {
                get { return true; }
            }

            public void Relocate(double toRight, double down)
            {
                // Both offsets are checked, so a relocation with any non-zero part throws.
                ThrowEmpty(toRight);
                ThrowEmpty(down);
            }

            public void Extend(double halfWidth, double halfHeight)
            {
                ThrowEmpty(halfWidth);
                ThrowEmpty(halfHeight);
            }

            #endregion

            #region interface IExtents

            //! Returns always true
            public bool Invisible
            {
                get { return true; }
            }

            //! Gets zero for all four sides. Attempts to change this instance result in an exception.
            public double All
            {
                get
                {
                    return 0;
                }
                set
                {
                    ThrowEmpty(value);
                }
            }

            //! Always returning zero, the \c TopExtent value cannot be changed.
            public double TopExtent
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Always returning zero, the \c BottomExtent value cannot be changed.
            public double BottomExtent
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Always returning zero, the \c LeftExtent value cannot be changed.
            public double LeftExtent
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Always returning zero, the \c RightExtent value cannot be changed.
            public double RightExtent
            {
                get { return 0; }
                set { ThrowEmpty(value); }
            }

            //! Gets zero.
            public double HorizontalExtents
            {
                get { return 0; }
            }

            //! Gets zero.
            public double VerticalExtents
            {
                get { return 0; }
            }
            #endregion

            #region object overrides

            //! Gets a hash code for this \c EmptyImplementation instance.
            /*!
                \return Returns the same value for all empty instances.
            */
            public override int GetHashCode()
            {
                // Top is always zero here, so the result is constant: h = 0 and 2 * 0 + ~0 = -1
                // for every empty instance.
                int h = 4 * this.Top.GetHashCode();
                // A constant hash keeps all empty instances in one bucket; a frame that Equals takes
                // as equal (void and invisible at the origin) hashes to -1 too.
                return 2 * h + ~h;
            }

            //! Tests for equality of this instance with another instance of this class.
            /*!
                \param[in] other The instance to be compared with this instance.
                \return True if the other instance is void at the origin and invisible, otherwise false.
             */
            public bool Equals(IFrame other)
            {
                // A void frame placed away from the origin differs, as it does for a standard frame.
                return other != null && this.Equals((IRectangle)other) && other.Invisible;
            }

            //! Tests for equality of this instance with another instance with the \c IRectangle interface.
            /*!
                \param[in] other The instance to be compared with this instance.
                \return True if the other instance is void at the origin, otherwise false.
             */
            public bool Equals(IRectangle other)
            {
                return other != null && other.Void && other.Left == 0 && other.Top == 0;
            }

            //! Tests for equality of this instance with another instance with the \c IExtents interface.
            /*!
                \param[in] other The instance to be compared with this instance.
                \return True if the other instance is invisible, otherwise false.
             */
            public bool Equals(IExtents other)
            {
                return other != null && other.Invisible;
            }

            //! General purpose equality comparer for this instance
            /*!
            \param[in] obj Instance to be compared with this instance.
            \return True if \c obj is an \c IFrame that is void at the origin and invisible, otherwise false.
            */
            public override bool Equals(object obj)
            {
                return this.Equals(obj as IFrame);
            }

            //! Returns a readable empty pair of braces: {}.
            /*!
                Returns always the same string that doesn't differ between instances of this implementation.
            */
            public override string ToString()
            {
                return "{}";
            }
            #endregion
        }


        //! Defined rectangle with different extents possibly.
        private class StandardImplementation : IFrame
        {
            #region fields

            double m_all;
            double m_topExtent;
            double m_bottomExtent;
            double m_leftExtent;
            double m_rightExtent;
            #endregion

            #region implementation creators

            internal StandardImplementation(IFrame source)
            {
                this.Left = source.Left;
                this.Right = source.Right;
                this.Top = source.Top;
                this.Bottom = source.Bottom;
                this.TopExtent = source.TopExtent;
                this.BottomExtent = source.BottomExtent;
                this.LeftExtent = source.LeftExtent;
                this.RightExtent = source.RightExtent;
            }

            /// <summary>
            /// Positions start at zero. Passing 0 leaves every extent and All at their default of
            /// zero, because the All setter ignores an unchanged value.
            /// </summary>
            internal StandardImplementation(double size)
            {
                Left = 0;
                Right = 0;
                Top = 0;
                Bottom = 0;
                this.All = size;
            }

            #endregion

            #region interface IRectangle

            public double Left
            {
                get;
                set;
            }

            public double Right
            {
                get;
                set;
            }

            public double Top
            {
                get;
                set;
            }

            public double Bottom
            {
                get;
                set;
            }

            public double Width
            {
                get { return Right - Left; }
                // Width and Height are derived from the positions, so setting them moves only
                // Right or Bottom. Left and Top stay fixed.
                set { Right = Left + value; }
            }

            public double Height
            {
                get { return Bottom - Top; }
                set { Bottom = Top + value; }
            }

            public bool Void
            {
                // A frame with zero size counts as void even when it is placed away from the
                // origin.
                get { return Width == 0 && Height == 0; }
            }

            public void Relocate(double toRight, double down)
            {
                Left += toRight;
                Right += toRight;
                Top += down;
                Bottom += down;
            }

            public void Extend(double halfWidth, double halfHeight)
            {
                Left -= halfWidth;
                Right += halfWidth;
                Top -= halfHeight;
                Bottom += halfHeight;
            }

            #endregion

            #region interface IExtents

            public bool Invisible
            {
                // Invisible depends on All alone, so differing extents (All = -1) never count as
                // invisible, even if some of them are zero.
                get { return this.All == 0; }
            }

            public double All
            {
                get
                {
                    return m_all;
                }
                set
                {
                    // Assigning the current All value changes nothing, so it also leaves
                    // individually set extents untouched while All is -1.
                    if (value != m_all)
                    {
                        m_all = value;
                        m_topExtent = value;
                        m_bottomExtent = value;
                        m_leftExtent = value;
                        m_rightExtent = value;
                    }
                }
            }

            public double TopExtent
            {
                get
                {
                    return m_topExtent;
                }

                set
                {
                    if (m_topExtent != value)
                    {
                        m_topExtent = value;
                        // All mirrors the extents only while all four match; otherwise it is -1.
                        // For example, extents 2,2,2,0 give All = -1, and setting the last one
                        // back to 2 restores All = 2.
                        m_all = m_topExtent == m_bottomExtent && m_leftExtent == m_rightExtent
                            && m_topExtent == m_leftExtent ? m_topExtent : -1.0;
                    }
                }
            }

            //! Gets/sets the canonical extent value at the bottom edge of the frame.
            /*!
                    There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
                    only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
                    All ascending coordinates are defined always to the right or to the bottom.
            */
            public double BottomExtent
            {
                get
                {
                    return m_bottomExtent;
                }

                set
                {
                    if (m_bottomExtent != value)
                    {
                        m_bottomExtent = value;
                        m_all = m_topExtent == m_bottomExtent && m_leftExtent == m_rightExtent
                            && m_topExtent == m_leftExtent ? m_topExtent : -1.0;
                    }
                }
            }

            //! Gets/sets the canonical extent value at the left edge of the frame.
            /*!
                    There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
                    only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
                    All ascending coordinates are defined always to the right or to the bottom.
            */
            public double LeftExtent
            {
                get
                {
                    return m_leftExtent;
                }
    
                set
                {
                    if (m_leftExtent != value)
                    {
                        m_leftExtent = value;
                        m_all = m_topExtent == m_bottomExtent && m_leftExtent == m_rightExtent
                            && m_topExtent == m_leftExtent ? m_topExtent : -1.0;
                    }
                }
            }

            //! Gets/sets the canonical extent value at the right edge of the frame.
            /*!
                    There are 4 extents: top, left, right and bottom. They never depend on each other and are independent of coordinates, except All: it returns a real number
                    only if all extents are equal, otherwise it returns -1. This means if the setter is called, all 4 extents are made euqal to the value to be set.
                    All ascending coordinates are defined always to the right or to the bottom.
            */
            public double RightExtent
            {
                get
                {
                    return m_rightExtent;
                }
    
                set
                {
                    if (m_rightExtent != value)
                    {
                        m_rightExtent = value;
                        m_all = m_topExtent == m_bottomExtent && m_leftExtent == m_rightExtent
                            && m_topExtent == m_leftExtent ? m_topExtent : -1.0;
                    }
                }
            }

            public double HorizontalExtents
            {
                get
                {
                    return m_leftExtent + m_rightExtent;
                }
            }

            public double VerticalExtents
            {
                get
                {
                    return m_topExtent + m_bottomExtent;
                }
            }
            #endregion

            #region object overrides

            //! Gets a hash code for this \c Frame instance.
            /*!
                \return Returns a hashed value combined from the positions and the extents of this instance.
            */
            public override int GetHashCode()
            {
                // Positions and extents are each summed, so frames that are equal by Equals always
                // produce the same hash. Frames whose values are only swapped between sides share
                // a hash without being equal.
                int h = Top.GetHashCode() + Left.GetHashCode() + Bottom.GetHashCode() + Right.GetHashCode();
                int e = TopExtent.GetHashCode() + LeftExtent.GetHashCode() + BottomExtent.GetHashCode() + RightExtent.GetHashCode();
                return 2 * h + ~e;
            }

            //! Tests for equality of this instance with another instance of this class.
            /*!
                \param[in] other The instance to be compared with this instance.
                \return True if both instances possess equal data sets in all fields, otherwise false.
             */
            public bool Equals(IFrame other)
            {
                // Both casts are valid, because IFrame combines IRectangle and IExtents. A null
                // other fails in the first check.
                return this.Equals((IRectangle)other) && this.Equals((IExtents)other);
            }

            //! Tests for equality of this instance with another instance with the \c IRectangle interface.
            /*!
                \param[in] other The instance to be compared with this instance.
                \return True if both instances possess equal positions, otherwise false.
             */
            public bool Equals(IRectangle other)
            {
                return other != null && this.Top == other.Top && this.Left == other.Left && this.Bottom == other.Bottom && this.Right == other.Right;
            }

            //! Tests for equality of this instance with another instance with the \c IExtents interface.
            /*!
                \param[in] other The instance to be compared with this instance.
                \return True if both instances possess equal extents, otherwise false.
             */
            public bool Equals(IExtents other)
            {
                return other != null && this.TopExtent == other.TopExtent && this.LeftExtent == other.LeftExtent 
                    && this.BottomExtent == other.BottomExtent && this.RightExtent == other.RightExtent;
            }

            //! General purpose equality comparer for this instance
            /*!
            \param[in] obj Instance to be compared with this instance.
            \return True if \c obj is an \c IFrame with equal positions and extents, otherwise false.
            */
            public override bool Equals(object obj)
            {
                return this.Equals(obj as IFrame);
            }


            public override string ToString()
            {
                StringBuilder text = new StringBuilder();
                text.Append('{');
                // A value of -1 means the extents differ, so all four positions and all four
                // extents are written. A value of 0 falls through to the closing brace, giving
                // "{}" even when positions are non-zero.
                if (m_all == -1)
                {
                    text.AppendFormat(NumberFormatInfo.InvariantInfo, "L={0,-8:F3} T={1,-8:F3} W={2,-8:F3} H={3,-8:F3}; ", Left, Top, Width, Height);
                    text.AppendFormat(NumberFormatInfo.InvariantInfo, "T={0,-8:F3}, L={1,-8:F3}, B={2,-8:F3}, R={3,-8:F3}", m_topExtent, m_leftExtent, m_bottomExtent, m_rightExtent);
                }
                else if (m_all != 0)
                {
                    text.AppendFormat(NumberFormatInfo.InvariantInfo, "L={0,-8:F3} T={1,-8:F3} W={2,-8:F3} H={3,-8:F3}; ", Left, Top, Width, Height);
                    text.AppendFormat(NumberFormatInfo.InvariantInfo, "{0,-8:F3}", m_all);
                }
                text.Append('}');
                return text.ToString();
            }
            #endregion
        }

        #endregion
    }
    //!@}
    #endregion

    /// <summary>
    /// A cell that surrounds an inner cell with margins and a frame.
    /// </summary>
    internal class BoxCell : Cell, IBoxCell
    {
        private Extents m_innerMargin;
        private Extents m_outerMargin;

        private double m_width;
        private Frame m_frame;
        private double m_frameWidth;
        private Edges m_framePosition = Edges.All;

        #region creators

        internal BoxCell(IFontInfo font)
            : base(font)
        {
            // These are the same defaults that CopyFormatFrom(ICell) restores when the reference
            // is not a box cell.
            WidthSpecifier = WidthSpecifier.Fill;
            Width = 1.0;
            m_innerMargin = Extents.CreateFrom(0.0);
            m_outerMargin = Extents.CreateFrom(0.0);
            Inline = false;
            Alignment = Alignment.Left | Alignment.VCenter;
        }

        internal BoxCell(ICell formatSource)
            : base(formatSource)
        {
        }

        #endregion

        #region public properties

        internal WidthSpecifier WidthSpecifier
        {
            get;
            set;
        }
        internal double Width
        {
            get
            {
                // For Pixel and Point the width comes from the laid-out Place, and the stored
                // value is ignored. The other specifiers return what was assigned.
                WidthSpecifier specifier = WidthSpecifier;
                if (specifier == WidthSpecifier.Pixel || specifier == WidthSpecifier.Point)
                    return this.Place.Width;
                else
                    return m_width;
            }
            set
            {
                m_width = value;
            }
        }

        public Alignment Alignment { get; set; }

        public bool Inline { get; set; }

        #endregion

        #region public methods

        public void CreateFrame()
        {
            // The frame is built lazily and cached. FrameWidth and FramePosition discard the cache
            // so that it is rebuilt from their current values.
            if (m_frame != null)
                return;
            if (FrameWidth <= 0 || FramePosition == Edges.None)
            {    // Standard zero frame shown
                m_frame = TypeSetter.Frame.CreateFrom(0.0);
                return;
            }
            // Frame with specified size is either shown or hidden - there can be a real frame with invisible extents!
            m_frame = TypeSetter.Frame.CreateFrom(FrameWidth);
            // Edges missing from FramePosition are zeroed one by one. For example, FrameWidth 2
            // with Top | Bottom gives extents top 2, bottom 2, left 0, right 0 and All = -1, so
            // the frame is not invisible.
            if ((FramePosition & Edges.Top) == 0)
                m_frame.TopExtent = 0;
            if ((FramePosition & Edges.Left) == 0)
                m_frame.LeftExtent = 0;
            if ((FramePosition & Edges.Bottom) == 0)
                m_frame.BottomExtent = 0;
            if ((FramePosition & Edges.Right) == 0)
                m_frame.RightExtent = 0;
        }

        #endregion

        #region IBoxCell interface

        public IFrame Frame
        {
            get
            {
                if (m_frame == null)
                    CreateFrame();
                return m_frame;
            }
            set
            {
                // The assigned frame is copied, so later changes to the caller's instance do not
                // affect this cell. Setting FrameWidth or FramePosition afterwards discards this
                // frame.
                m_frame = TypeSetter.Frame.CreateFrom(value);
            }
        }

        internal double FrameWidth
        {
            get { return m_frameWidth; }
            set
            {
                m_frameWidth = value;
                // Clearing the cache forces CreateFrame to rebuild the frame on the next Frame
                // access, including one assigned earlier through the Frame setter.
                m_frame = null;
            }
        }

        internal Edges FramePosition
        {
            get { return m_framePosition; }
            set
            {
                m_framePosition = value;
                m_frame = null;
            }
        }

        public IExtents OuterMargin
        {
            get { return m_outerMargin; }
            set { m_outerMargin = Extents.CreateFrom(value); }
        }

        public IExtents InnerMargin
        {
            get { return m_innerMargin; }
            set { m_innerMargin = Extents.CreateFrom(value); }
        }

        public bool Hollow
        {
            // Reading Frame may create the frame.
            get { return InnerMargin.Invisible && OuterMargin.Invisible && Frame.Invisible; }
        }

        public ICell InnerCell
        {
            get { return (ICell)this.Content; }
            set { this.Content = value; }
        }

        #endregion


        public override bool IsEmpty
        {
            get
            {
                // Margins are not considered here. A cell with only margins, or with a frame of no
                // visible edge, counts as empty.
                if (InnerCell != null)
                    return false;
                if (FrameWidth > 0 && FramePosition != Edges.None)
                    return false;
                return true;
            }
        }


        protected internal override void Reduce()
        {
            // The inner cell is reduced first, so its emptiness is judged only after its own
            // cleanup.
            Cell innerCell = InnerCell as Cell;
            if (innerCell != null)
            {
                innerCell.Reduce();
                TextCell innerTextCell = innerCell as TextCell;
                if (innerTextCell != null)
                    TextCell.RemoveLeadingSpaces(innerTextCell);
                // An empty inner cell is replaced by its successor, which may be null and leaves
                // the box without inner content.
                if (innerCell.IsEmpty)
                    InnerCell = innerCell.Next;
            }
            base.Reduce();
        }

        public void CopyFormatFrom(IBoxCell reference)
        {
            BoxCell refBox = reference as BoxCell;
            if (refBox != null)
            {
                WidthSpecifier = refBox.WidthSpecifier;
                Width = refBox.Width;
                // FrameWidth and FramePosition clear m_frame, so they must be set before the frame
                // is copied below. The reverse order would lose the copied frame.
                FrameWidth = refBox.FrameWidth;
                FramePosition = refBox.FramePosition;
                // A reference without a built frame leaves this one unbuilt too, so it is created
                // later from the copied width and edges.
                if (refBox.m_frame == null)
                    m_frame = null;
                else
                    m_frame = TypeSetter.Frame.CreateFrom(refBox.m_frame);
            }
            else
            {
                // A non-BoxCell reference exposes no width settings, so the defaults are used and
                // only its frame is copied.
                WidthSpecifier = WidthSpecifier.Fill;
                Width = 1.0;
                this.Frame = reference.Frame;
            }
            InnerMargin = Extents.CreateFrom(reference.InnerMargin);
            OuterMargin = Extents.CreateFrom(reference.OuterMargin);
            Alignment = reference.Alignment;
            Inline = reference.Inline;
            base.CopyFormatFrom(reference);
        }

        public override void CopyFormatFrom(ICell reference)
        {
            IBoxCell refBox = reference as IBoxCell;
            if (refBox != null)
                CopyFormatFrom(refBox);
            else
            {
                WidthSpecifier = WidthSpecifier.Fill;
                Width = 1.0;
                m_innerMargin = Extents.CreateFrom(0.0);
                m_outerMargin = Extents.CreateFrom(0.0);
                Alignment = Alignment.Left | Alignment.VCenter;
                base.CopyFormatFrom(reference);
            }
        }

        public void CopyFrom(IBoxCell reference)
        {
            base.CopyFrom(reference);
        }

        public override ICell CreateEmbryo()
        {
            return new BoxCell(Font);
        }

        public override Object Content
        { 
            get { return base.Content; }
            set { 
                // Only cells or null are accepted; anything else throws an ArgumentException.
                if (value != null && !(value is ICell)) 
                    throw new ArgumentException("The content of a framed cell must be a cell."); 
                base.Content = value;
            } 
        }
    }

    internal class ImageCell : Cell, IImageCell
    {
        internal ImageCell(IFontInfo font) : base(font)
        {
            ContentGdi = null;
            ContentWpf = null;
        }

        internal ImageCell(ICell formatSource) : base(formatSource)
        {
            ContentGdi = null;
            ContentWpf = null;
        }

        public System.Drawing.Image ContentGdi { get; set; }
        
        public System.Windows.Media.Imaging.BitmapImage ContentWpf { get; set; }

        public void CopyFormatFrom(IImageCell reference)
        {
            base.CopyFormatFrom(reference);
        }

        public void CopyFrom(IImageCell reference)
        {
            // Only the references are assigned, so both cells share the same image objects.
            ContentGdi = reference.ContentGdi;
            ContentWpf = reference.ContentWpf;
            base.CopyFrom(reference);
        }

        public override void CopyFrom(ICell reference)
        {
            // The reference must be an IImageCell; any other cell type fails this cast with an
            // InvalidCastException.
            this.CopyFrom((IImageCell)reference);
        }

        public override Object Content
        { 
            get { return base.Content; }
            set { 
                // Image data lives in ContentGdi and ContentWpf, so the general Content accepts
                // only null.
                if (value == null)  base.Content = null;
                else throw new ArgumentException("The content of an image cell must be empty."); 
            } 
        }

        public override ICell CreateEmbryo()
        {
            return new ImageCell(Font);
        }

        /// <summary>
        /// The cell counts as non-empty as long as either image form is set.
        /// </summary>
        public override bool IsEmpty { get { return ((ContentGdi == null) && (ContentWpf == null)); } }
    }
}
