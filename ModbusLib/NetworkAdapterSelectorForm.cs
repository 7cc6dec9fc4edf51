/*
 * Modal dialog that lists the IPv6-capable network interfaces and reports the chosen interface's
 * name through NetIfName, which the UDP master reads after ShowDialog returns.
 */
using System;
namespace ModbusLib
{
    public partial class NetworkAdapterSelectorForm : System.Windows.Forms.Form
    {
        private string _netIfName = "";
        public NetworkAdapterSelectorForm()
        {
            InitializeComponent();
            // Selecting index 0 fires SelectedIndexChanged, which sets _netIfName. With no
            // adapters listed, the name stays empty.
            comboBoxNetIfName.Items.AddRange(SimpleUdpSocket.NetworkIdentifier.getIPv6NetInterfaceNames());

            if(comboBoxNetIfName.Items.Count>0)
                comboBoxNetIfName.SelectedIndex = 0;
            else
            {
                System.Windows.Forms.MessageBox.Show("Kein IPv6 Netzwerk Adapter vorhanden", "Fehler",System.Windows.Forms.MessageBoxButtons.OK);
                comboBoxNetIfName.Text = "";
            }
        }
        public string NetIfName
        {
            get { return _netIfName; }           
        }
        private void button1_Click(object sender, EventArgs e)
        {
            // Hiding the form ends ShowDialog. The title bar has no control box, so the dialog is
            // dismissed through this button.
            this.Hide();
        }

        private void comboBoxNetIfName_SelectedIndexChanged(object sender, EventArgs e)
        {
            _netIfName = (string)comboBoxNetIfName.Items[comboBoxNetIfName.SelectedIndex];
        }
    }
}
