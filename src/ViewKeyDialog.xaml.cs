using System.Windows;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    /// <summary>
    /// Shows the minion's public key in a read-only box that the user can select and copy from.
    /// </summary>
    public partial class ViewKeyDialog : Window
    {
        public ViewKeyDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Callers set this after the constructor, so it writes straight to the box.
        /// </summary>
        public string PublicKey
        {
            get { return PublicKeyTextBox.Text; }
            set { PublicKeyTextBox.Text = value; }
        }
    }
}
