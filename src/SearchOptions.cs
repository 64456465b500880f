using WpfHelper;

namespace DatabaseEditor
{
    /// <summary>
    /// The search options that the ribbon binds; MainWindow.SearchAndAdd applies them.
    /// </summary>
    public class SearchOptions : ObservableObject
    {
        private string m_text;
        private bool m_bMatchCase;
        private bool m_bParameterNamesOnly;
        private bool m_bKeywords;
        private bool m_bChangedFromDefault;
        private bool m_bEmptyComment;
        private bool m_bIsCustomParameter;
        private bool m_bConfigParameters = true;
        private bool m_bSignalParameters = true;

        /// <summary>
        /// The text to find in names, comments and keywords.
        /// </summary>
        public string Text
        {
            get { return m_text; }
            set { SetProperty(ref m_text, value); }
        }

        /// <summary>
        /// Compares the text case-sensitively.
        /// </summary>
        public bool MatchCase
        {
            get { return m_bMatchCase; }
            set { SetProperty(ref m_bMatchCase, value); }
        }

        /// <summary>
        /// Looks for the text in parameter names only.
        /// </summary>
        public bool ParameterNamesOnly
        {
            get { return m_bParameterNamesOnly; }
            set { SetProperty(ref m_bParameterNamesOnly, value); }
        }

        /// <summary>
        /// Also looks for the text in keywords.
        /// </summary>
        public bool Keywords
        {
            get { return m_bKeywords; }
            set { SetProperty(ref m_bKeywords, value); }
        }

        /// <summary>
        /// Finds only parameters whose actual value differs from the default.
        /// </summary>
        public bool ChangedFromDefault
        {
            get { return m_bChangedFromDefault; }
            set { SetProperty(ref m_bChangedFromDefault, value); }
        }

        /// <summary>
        /// Finds only parameters without a comment.
        /// </summary>
        public bool EmptyComment
        {
            get { return m_bEmptyComment; }
            set { SetProperty(ref m_bEmptyComment, value); }
        }

        /// <summary>
        /// Finds only custom parameters.
        /// </summary>
        public bool IsCustomParameter
        {
            get { return m_bIsCustomParameter; }
            set { SetProperty(ref m_bIsCustomParameter, value); }
        }

        /// <summary>
        /// Searches the configuration parameters.
        /// </summary>
        public bool ConfigParameters
        {
            get { return m_bConfigParameters; }
            set { SetProperty(ref m_bConfigParameters, value); }
        }

        /// <summary>
        /// Searches the signal parameters.
        /// </summary>
        public bool SignalParameters
        {
            get { return m_bSignalParameters; }
            set { SetProperty(ref m_bSignalParameters, value); }
        }
    }
}
