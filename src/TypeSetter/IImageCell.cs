namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// An image, held as a GDI or as a WPF image.
    /// </summary>
    public interface IImageCell : ICell
    {
        /// <summary>
        /// The image in GDI mode.
        /// </summary>
        System.Drawing.Image ContentGdi { get; set; }

        /// <summary>
        /// The image outside GDI mode.
        /// </summary>
        System.Windows.Media.Imaging.BitmapImage ContentWpf { get; set; }
    }
}
