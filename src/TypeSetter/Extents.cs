/*
 * Holds four extents (top, bottom, left, right) behind a small wrapper that switches between two
 * inner implementations. The factories pick either a single shared empty implementation for
 * absent, invisible or non-positive input, or a private standard implementation holding copied
 * values, so no reference to the source is kept. Every public member forwards to the current
 * implementation. Setters use copy-on-write: the first write of a value that differs from the
 * current one replaces the shared empty implementation with a fresh all-zero standard one, so the
 * shared instance is never written to.
 */
using System;
using System.Globalization;
using System.Text;

namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
  /// <summary>
  /// This class is for cache and dispatch optimization.
  /// To not maintain a reference on a big proprety set instance.
  /// </summary>
  internal class Extents : IExtents, IEquatable<IExtents>
  {
    /// <summary>
    /// Shared by every empty-backed Extents; it throws on any non-zero write, so the setters below
    /// must swap it out before writing.
    /// </summary>
    private static IExtents m_empty = new EmptyImplementation();
    /// <summary>
    /// Both factories assign this field, so it is either the shared empty instance or a standard
    /// instance owned only by this wrapper.
    /// </summary>
    private IExtents m_implementation;

    /// <summary>
    /// Private constructor; instances are created through the factories.
    /// </summary>
    private Extents()
    {
    }

    /// <summary>
    /// Factory for optimized extents.
    /// </summary>
    /// <param name="source">The source to copy the extents from.</param>
    /// <returns>An optimized set of extents.</returns>
    internal static Extents CreateFrom(IExtents source)
    {
      Extents result = new Extents();
      // Only the four side values are copied, so the new set does not change when the source
      // changes later.
      if (source == null || source.Invisible)
        result.m_implementation = m_empty;
      else
        result.m_implementation = new StandardImplementation(source);
      return result;
    }
    /// <summary>
    /// Factory for optimized extents.
    /// </summary>
    /// <param name="size">The size of all four extents.</param>
    /// <returns>An optimized set of extents.</returns>
    internal static Extents CreateFrom(double size)
    {
      Extents result = new Extents();
      // Zero and negative sizes both map to the empty implementation, so CreateFrom(-3) reads back
      // as all zeros and Invisible.
      if (size <= 0.0)
        result.m_implementation = m_empty;
      else
        result.m_implementation = new StandardImplementation(size);
      return result;
    }

    /// <inheritdoc />
    public bool Invisible
    {
      get { return m_implementation.Invisible; }
    }
    /// <inheritdoc />
    public double All
    {
      get { return m_implementation.All; }
      set
      {
        if (All != value)
        {
          // Writing 0 to an empty-backed instance never reaches this point because the comparison
          // above fails first. Once swapped, the instance keeps its standard implementation even
          // if every side is later set back to 0, although Invisible then reports true again.
          if (m_implementation == m_empty)
            m_implementation = new StandardImplementation(m_empty);
          m_implementation.All = value;
        }
      }
    }
    /// <inheritdoc />
    public double TopExtent
    {
      get { return m_implementation.TopExtent; }
      set
      {
        if (TopExtent != value)
        {
          if (m_implementation == m_empty)
            m_implementation = new StandardImplementation(m_empty);
          m_implementation.TopExtent = value;
        }
      }
    }
    /// <inheritdoc />
    public double BottomExtent
    {
      get { return m_implementation.BottomExtent; }
      set
      {
        if (BottomExtent != value)
        {
          if (m_implementation == m_empty)
            m_implementation = new StandardImplementation(m_empty);
          m_implementation.BottomExtent = value;
        }
      }
    }
    /// <inheritdoc />
    public double LeftExtent
    {
      get { return m_implementation.LeftExtent; }
      set
      {
        if (LeftExtent != value)
        {
          if (m_implementation == m_empty)
            m_implementation = new StandardImplementation(m_empty);
          m_implementation.LeftExtent = value;
        }
      }
    }
    /// <inheritdoc />
    public double RightExtent
    {
      get { return m_implementation.RightExtent; }
      set
      {
        if (RightExtent != value)
        {
          if (m_implementation == m_empty)
            m_implementation = new StandardImplementation(m_empty);
          m_implementation.RightExtent = value;
        }
      }
    }
    /// <inheritdoc />
    public double HorizontalExtents
    {
      get { return m_implementation.HorizontalExtents; }
    }
    /// <inheritdoc />
    public double VerticalExtents
    {
      get { return m_implementation.VerticalExtents; }
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
      return m_implementation.GetHashCode();
    }
    /// <inheritdoc />
    public bool Equals(IExtents other)
    {
      // For an empty-backed instance this is true for any non-null extents that report Invisible,
      // including an all-zero standard set.
      return ((IEquatable<IExtents>)m_implementation).Equals(other);
    }
    /// <inheritdoc />
    public override bool Equals(object obj)
    {
      // The inner implementation casts obj to IExtents, so two Extents wrappers compare by their
      // side values.
      return m_implementation.Equals(obj);
    }

    /// <inheritdoc />
    public override string ToString()
    {
      return m_implementation.ToString();
    }

    private class EmptyImplementation : IExtents, IEquatable<IExtents>
    {
      /// <summary>
      /// Every setter in this implementation funnels through here, which keeps the shared instance
      /// immutable.
      /// </summary>
      private void ThrowEmpty()
      {
        throw new NotSupportedException("The 'Empty' implementation doesn't allow any change.");
      }
      private void ThrowEmpty(double value)
      {
        // Writing zero is accepted silently because it matches what the getters already return.
        if (value != 0.0)
          ThrowEmpty();
      }

      public bool Invisible
      {
        get { return true; }
      }
      public double All
      {
        get { return 0.0; }
        set { ThrowEmpty(value); }
      }
      public double TopExtent
      {
        get { return 0.0; }
        set { ThrowEmpty(value); }
      }
      public double BottomExtent
      {
        get { return 0.0; }
        set { ThrowEmpty(value); }
      }
      public double LeftExtent
      {
        get { return 0.0; }
        set { ThrowEmpty(value); }
      }
      public double RightExtent
      {
        get { return 0.0; }
        set { ThrowEmpty(value); }
      }
      public double HorizontalExtents
      {
        get { return 0.0; }
      }
      public double VerticalExtents
      {
        get { return 0.0; }
      }

      public override int GetHashCode()
      {
        // Four times the hash of 0.0 equals the sum of four such hashes, so this matches an
        // all-zero standard set, which Equals treats as equal.
        return 4 * TopExtent.GetHashCode();
      }
      public bool Equals(IExtents other)
      {
        // Any invisible extents count as equal, whatever implementation they use.
        return (other != null) && other.Invisible;
      }
      public override bool Equals(object obj)
      {
        return ((IEquatable<IExtents>)this).Equals(obj as IExtents);
      }

      public override string ToString()
      {
        return "{}";
      }
    }
    private class StandardImplementation : IExtents, IEquatable<IExtents>
    {
      /// <summary>
      /// Holds the common value when all four sides are equal and -1.0 when they differ; Invisible
      /// and ToString both rely on this.
      /// </summary>
      private double m_all;
      private double m_topExtent;
      private double m_bottomExtent;
      private double m_leftExtent;
      private double m_rightExtent;

      internal StandardImplementation(IExtents source)
      {
        // Fields start at zero and each setter recomputes m_all from partly copied fields. For a
        // source with every side 5, m_all stays -1 until RightExtent is assigned, and only then
        // becomes 5. Sides equal to 0 are skipped.
        TopExtent = source.TopExtent;
        BottomExtent = source.BottomExtent;
        LeftExtent = source.LeftExtent;
        RightExtent = source.RightExtent;
      }
      internal StandardImplementation(double size)
      {
        All = size;
      }

      public bool Invisible
      {
        // True only when all four sides are 0; sides that differ give -1 and so are visible.
        get { return All == 0.0; }
      }
      public double All
      {
        get { return m_all; }
        set
        {
          if (value != m_all)
          {
            m_all = value;
            // Writing All sets every side at once, which keeps m_all consistent without a
            // recompute.
            m_topExtent = m_bottomExtent = m_leftExtent = m_rightExtent = value;
          }
        }
      }
      public double TopExtent
      {
        get { return m_topExtent; }
        set
        {
          if (m_topExtent != value)
          {
            m_topExtent = value;
            // Example: after All=2, setting TopExtent to 3 gives m_all -1; setting it back to 2
            // makes all sides equal again and restores m_all to 2.
            m_all = ((m_topExtent == m_bottomExtent) && (m_leftExtent == m_rightExtent) && (m_topExtent == m_leftExtent)) ? m_topExtent: -1.0d;
          }
        }
      }
      public double BottomExtent
      {
        get { return m_bottomExtent; }
        set
        {
          if (m_bottomExtent != value)
          {
            m_bottomExtent = value;
            m_all = ((m_topExtent == m_bottomExtent) && (m_leftExtent == m_rightExtent) && (m_topExtent == m_leftExtent)) ? m_topExtent: -1.0d;
          }
        }
      }
      public double LeftExtent
      {
        get { return m_leftExtent; }
        set
        {
          if (m_leftExtent != value)
          {
            m_leftExtent = value;
            m_all = ((m_topExtent == m_bottomExtent) && (m_leftExtent == m_rightExtent) && (m_topExtent == m_leftExtent)) ? m_topExtent: -1.0d;
          }
        }
      }
      public double RightExtent
      {
        get { return m_rightExtent; }
        set
        {
          if (m_rightExtent != value)
          {
            m_rightExtent = value;
            m_all = ((m_topExtent == m_bottomExtent) && (m_leftExtent == m_rightExtent) && (m_topExtent == m_leftExtent)) ? m_topExtent: -1.0d;
          }
        }
      }
      /// <summary>
      /// Sum of opposite sides, for example left 1 and right 2.5 give 3.5.
      /// </summary>
      public double HorizontalExtents
      {
        get { return m_leftExtent + m_rightExtent; }
      }
      public double VerticalExtents
      {
        get { return m_topExtent + m_bottomExtent; }
      }

      public override int GetHashCode()
      {
        // Built only from the sides that Equals compares, so equal sets hash equally.
        return TopExtent.GetHashCode() + LeftExtent.GetHashCode() + BottomExtent.GetHashCode() + RightExtent.GetHashCode();
      }
      public bool Equals(IExtents other)
      {
        // Compares exact side values and ignores m_all, so an all-zero set here equals the empty
        // implementation.
        return (other != null)
          && (TopExtent == other.TopExtent)
          && (LeftExtent == other.LeftExtent)
          && (BottomExtent == other.BottomExtent)
          && (RightExtent == other.RightExtent);
      }
      public override bool Equals(object obj)
      {
        return ((IEquatable<IExtents>)this).Equals(obj as IExtents);
      }

      public override string ToString()
      {
        StringBuilder sb = new StringBuilder();

        sb.Append('{');
        // The -1 marker selects the four-side form. Each value is printed with three decimals,
        // left-aligned to width 8, in invariant culture, so All=2 gives "{2.000   }".
        if (m_all == -1.0d)
          sb.AppendFormat(CultureInfo.InvariantCulture, "T={0,-8:F3}, L={1,-8:F3}, B={2,-8:F3}, R={3,-8:F3}", m_topExtent, m_leftExtent, m_bottomExtent, m_rightExtent);
        else
          sb.AppendFormat(CultureInfo.InvariantCulture, "{0,-8:F3}", m_all);
        sb.Append('}');

        return sb.ToString();
      }
    }
  }
}
