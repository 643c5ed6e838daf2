using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Bririlix.ViewModels
{
    /// <summary>
    /// <para>Ensure image names (GifName) are unique.</para>
    /// <para><see cref="Default"/>: Spinner/ajaxSpinner.gif</para>
    /// <para><seealso cref="ProcessingAnimation(string)"/></para>
    /// <para>Re-source file: https://loading.io/</para>
    /// </summary>
    public class ProcessingAnimation
    {
        /// <summary>
        /// Embedded resource names use dots in place of folders, so each file name is joined with a
        /// dot, not a slash.
        /// </summary>
        private const string gifLocation = "resm:Bririlix.Images.Spinners";


        /// <summary>
        /// Embedded resource path of the .gif file
        /// </summary>
        public string GifPath { get; set; }

        /// <summary>
        /// <para>embedded Resource image folder = values provided below</para>
        /// </summary>
        /// <param name="value">embedded resource path of the .gif file to utilize</param>
        private ProcessingAnimation(string value)
        {
            GifPath = value;
        }

        /// <summary>
        /// Each access builds a new instance, so two reads are never the same reference. Compare
        /// GifPath instead.
        /// </summary>
        public static ProcessingAnimation Default => new ProcessingAnimation($"{gifLocation}.ajaxSpinner.gif");
        public static ProcessingAnimation C_Loader => new ProcessingAnimation($"{gifLocation}.c-loader.gif");
        public static ProcessingAnimation Earth => new ProcessingAnimation($"{gifLocation}.earth.gif");
        public static ProcessingAnimation Evitare => new ProcessingAnimation($"{gifLocation}.evitare-loader.gif");
        public static ProcessingAnimation Laundry => new ProcessingAnimation($"{gifLocation}.laundry.gif");
        public static ProcessingAnimation Loader => new ProcessingAnimation($"{gifLocation}.loader.gif");
        public static ProcessingAnimation Newton => new ProcessingAnimation($"{gifLocation}.newton-cradle.gif");
        public static ProcessingAnimation Rainbow => new ProcessingAnimation($"{gifLocation}.rainbow.gif");
        public static ProcessingAnimation Vendit => new ProcessingAnimation($"{gifLocation}.vendit.gif");
    }
}
