using System.Windows;
using System.Windows.Documents;

namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for ParameterManual.xaml
    /// </summary>
    public partial class ParameterManual : Window
    {
        /// <summary>
        /// Shows the given document in the window's reader. The document is not copied, so the
        /// caller may still paginate the same instance for printing.
        /// </summary>
        public ParameterManual(FlowDocument document)
        {
            InitializeComponent();
            m_reader.Document = document;
        }
    }
}
