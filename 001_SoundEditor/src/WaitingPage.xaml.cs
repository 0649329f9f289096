using System.Windows.Controls;

namespace SoundEditor
{
    /// <summary>
    /// Laid over the window while an effect is being applied.
    /// </summary>
    public partial class WaitingPage : UserControl
    {
        public WaitingPage()
        {
            InitializeComponent();
        }
    }
}
