using CentralController.Register;
using System.Windows;

namespace CentralController
{
    /// <summary>
    /// Takes a register code; closes with true once it is accepted, false on cancel.
    /// </summary>
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
            DataContext = new RegisterViewModel(result => DialogResult = result);
        }
    }
}
