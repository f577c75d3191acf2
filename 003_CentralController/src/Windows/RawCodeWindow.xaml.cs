using CentralController.Register;
using System.Windows;

namespace CentralController
{
    /// <summary>
    /// Makes the request ("raw") code that the administrator answers with a register code.
    /// </summary>
    public partial class RawCodeWindow : Window
    {
        public RawCodeWindow()
        {
            InitializeComponent();
            DataContext = new RawCodeViewModel(Close);
        }
    }
}
