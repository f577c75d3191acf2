using System.Windows;
using System.Windows.Media.Imaging;
using TranslateLib;

namespace CentralController
{
    /// <summary>
    /// Shows the request code as a QR image.
    /// </summary>
    public partial class TwoDCodeWindow : Window
    {
        public TwoDCodeWindow(BitmapImage image)
        {
            InitializeComponent();
            Title = LanguageDictionary.Get("二维码");
            CodeImage.Source = image;
        }
    }
}
