// Stand-in for the outside ScpConnectWpfLibrary library's connection input control. This
// stand-in reads and writes two plain text boxes and remembers the last saved connection for
// the rest of the run.
using System.Globalization;
using System.Net;
using System.Windows.Controls;

namespace ScpConnectWpfLibrary
{
    /// <summary>
    /// Input for a drive's address and port.
    /// </summary>
    public partial class ConnectionInput : UserControl
    {
        private static string s_savedAddress = "";
        private static string s_savedPort = "";

        /// <summary>
        /// Creates the control, filled with the last saved connection of this run, if any.
        /// </summary>
        public ConnectionInput()
        {
            InitializeComponent();
            m_address.Text = s_savedAddress;
            m_port.Text = s_savedPort;
        }

        /// <summary>
        /// The address text.
        /// </summary>
        public string IpAddress
        {
            get { return m_address.Text; }
            set { m_address.Text = value; }
        }

        /// <summary>
        /// The port; 0 when the port text is not a valid port number.
        /// </summary>
        public ushort Port
        {
            get
            {
                ushort port;
                ushort.TryParse(m_port.Text, NumberStyles.None, CultureInfo.InvariantCulture, out port);
                return port;
            }
            set { m_port.Text = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// True when the address is an IP address and the port is a number from 1 to 65535.
        /// </summary>
        public bool IsValidAddress()
        {
            return IPAddress.TryParse(m_address.Text, out _) && Port > 0;
        }

        /// <summary>
        /// Keeps the address and port so the next control made in this run starts with them.
        /// </summary>
        public void SaveConnection()
        {
            s_savedAddress = m_address.Text;
            s_savedPort = m_port.Text;
        }
    }
}
