using System;

namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{

    /// <summary>
    /// Provides a basic implementation for the <see cref="ICell"/> interface.
    /// </summary>
    /// <remarks>
    /// The visible members are only those of the <see cref="ICell"/> interface.
    /// In addition, the <see cref="Cell"/> class has internal constructors.
    /// <para>
    /// Objects of this class or its subclasses may be created in the type setter module only.
    /// Therefore you cannot create <see cref="Cell"/> or <see cref="TextCell"/>
    /// objects from the engine module. For this purpose, you have to derive <see cref="TextCell"/>
    /// and provide a public constructor.
    /// </para>
    /// </remarks>
    internal class Cell : ICell, System.ICloneable
    {
        private Rectangle m_place;

        /// <summary>
        /// Use this constructor to create a <see cref="Cell"/> object
        /// </summary>
        /// <param name="font">Specifies the font within the cell</param>
        internal Cell(IFontInfo font)
        {
            this.m_place = Rectangle.CreateEmpty();
            this.Font = font;
        }

        /// <summary>
        /// Use this constructor to create a new <see cref="Cell"/> object
        /// from an existing object.
        /// </summary>
        /// <param name="formatSource">Specifies the object to copy the format information from</param>
        internal Cell(ICell formatSource)
        {
            // Only format is copied; Content and Next stay null, and the place is copied through
            // the Place setter.
            this.CopyFormatFrom(formatSource);
        }

        /// <summary>
        /// Gets or sets the font within the cell.
        /// </summary>
        public IFontInfo Font
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the outer limits of the <see cref="Cell"/>.
        /// </summary>
        public IRectangle Place
        {
            get
            {
                return this.m_place;
            }
            set
            {
                // The incoming rectangle is copied, so later changes to the caller's rectangle do
                // not move this cell.
                this.m_place = Rectangle.CreateFrom(value);
            }
        }

        private System.Nullable<double> m_baseline;

        /// <summary>
        /// Gets or sets the base line of the <see cref="Cell"/>.
        /// </summary>
        public double Baseline
        {
            get
            {
                // With no baseline of its own, the cell reads the font's baseline, so Font must be
                // set before Baseline is read.
                return m_baseline ?? Font.Baseline;
            }
            set
            {
                if (Font != null)
                {
                    // A value equal to the font's baseline is stored as null, so the cell keeps
                    // following the font if Font is later replaced.
                    if (value == Font.Baseline)
                    {
                        m_baseline = null;
                        return;
                    }
                }
                m_baseline = value;
            }
        }

        /// <summary>
        /// Gets or sets the cell's content.
        /// </summary>
        public virtual object Content
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="Cell"/>'s content has a valid content data or not.
        /// </summary>
        public virtual bool IsEmpty
        {
            get { return (Content == null); }
        }

        /// <summary>
        /// Gets or sets the reference to the next cell.
        /// </summary>
        /// <value>Specifies the reference to the next cell, or null if this is the last cell in the line.</value>
        /// <remarks>
        /// The "Next" member forms a linked list of cells in the line to be typeset.
        /// Next has to be assigned externally (from the typeset module).
        /// </remarks>
        public ICell Next
        {
            get;
            set;
        }

        /// <summary>
        /// Here you may store temporary data used during the internal layouting mechanism.
        /// </summary>
        public double LayoutSpecific1
        {
            get;
            set;
        }

        /// <summary>
        /// Here you may store temporary data used during the internal layouting mechanism.
        /// </summary>
        public double LayoutSpecific2
        {
            get;
            set;
        }

        /// <summary>
        /// Reduces the contents. This means that successive text cells is removed if they are empty
        /// or all invisible.
        /// </summary>
        protected internal virtual void Reduce()
        {
            var nextCell = Next as Cell;
            var nextText = Next as ITextCell;
            // Leading spaces are stripped from a text cell only when it follows a non-text cell;
            // text-to-text runs keep them.
            if ((nextText != null) && !(this is ITextCell))
            {
                TextCell.RemoveLeadingSpaces(nextText);
            }
            // The tail of the line is reduced first, so emptiness below is judged on an already
            // reduced next cell.
            if (nextCell != null)
            {
                nextCell.Reduce();
            }
            if (Next != null)
            {
                // Only the single empty successor is unlinked here; the chain beyond it is kept by
                // taking its Next.
                if (Next.IsEmpty)
                {
                    this.Next = nextCell.Next;
                }
            }
        }

        /// <summary>
        /// Forces the reduction of cells (in contrary to <see cref="Reduce"/>).
        /// This method will only be called if there was applied at least one method,
        /// that calls the <see cref="Reduce"/> method on one or more cells.
        /// This method might be used by the derived cell class for additional reduction
        /// that involves the whole line of cells.
        /// </summary>
        protected internal virtual void ForceReduce()
        {
            this.Reduce();

        }
        /// <summary>
        /// Copies the format information of various members into this object.
        /// </summary>
        /// <param name="reference">Specifies another class instance of this <see cref="Cell"/> class
        /// to copy from.</param>
        /// <remarks>
        /// For this purpose, a copy is made for the member <see cref="Place"/>
        /// (via <see cref="Rectangle.CreateFrom"/>)
        /// </remarks>
        public virtual void CopyFormatFrom(ICell reference)
        {
            // Font is assigned before Baseline, so the Baseline setter compares against the new
            // font and drops a value that merely repeats it.
            this.Font = reference.Font;
            this.Place = reference.Place;
            this.Baseline = reference.Baseline;
        }

        /// <summary>
        /// Copies cell's content into this object.
        /// </summary>
        /// <param name="reference">Specifies a cell to copy from</param>
        public virtual void CopyFrom(ICell reference)
        {
            this.CopyFormatFrom(reference);
            var content = reference.Content;
            // Cloneable content is deep-copied; any other content is shared by reference between
            // both cells.
            var ic = content as ICloneable;
            if (ic != null)
            {
                this.Content = ic.Clone();
            }
            else
            {
                this.Content = content;
            }
            // The whole tail of the line is cloned recursively, which requires every next cell to
            // implement ICloneable.
            this.Next = ((reference.Next == null) ? null : (ICell)((ICloneable)reference.Next).Clone());
        }

        /// <summary>
        /// Creates a derived class instance for this class.
        /// </summary>
        /// <returns>A new generated instance of a class, that supports <see cref="Cell"/>
        /// interface</returns>
        public virtual ICell CreateEmbryo()
        {
            // Subclasses override this so that Clone produces an instance of their own type before
            // copying into it.
            return new Cell(this.Font);
        }

        /// <summary>
        /// Clones this object.
        /// </summary>
        /// <returns>The new cloned object</returns>
        public virtual ICell Clone()
        {
            // The embryo carries only the font; CopyFrom then fills format, content and the cloned
            // tail.
            ICell cell = this.CreateEmbryo();
            cell.CopyFrom(this);
            return cell;
        }

        /// <summary>
        /// Routes the untyped interface call to the virtual Clone, so overrides apply to both.
        /// </summary>
        object System.ICloneable.Clone()
        {
            return this.Clone();
        }

    }
}
