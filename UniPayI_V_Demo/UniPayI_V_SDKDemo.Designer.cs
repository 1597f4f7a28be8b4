using System;
using System.Drawing;
using System.Windows.Forms;

namespace UniPayI_V_Demo
{
    // The window: the command tree on the left; on the right the input panels (all in one place,
    // only the one the selected command reads is shown), the Execute and Decrypt buttons and the
    // output box.
    public partial class UniPayI_V_SDKDemo
    {
        private TextBox tbNeoCommand;
        private TextBox tbNeoSubCommand;
        private TextBox tbNeoData;
        private TextBox tbNGACommand;
        private TextBox tbAPDU;
        private TextBox tbAmount;
        private TextBox tbAmtOther;
        private TextBox tbType;
        private TextBox tbTimeout;
        private TextBox tbTags;
        private TextBox tbAuthCode;
        private TextBox tbAIDName;
        private TextBox tbAIDValue;
        private TextBox tbCAPK;
        private TextBox tbCRL;
        private TextBox tbRetrieveTags;
        private Button btnExecuteCommand;
        private Button decryptButton;

        public UniPayI_V_SDKDemo()
        {
            InitializeComponent();
            connectReader();
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SuspendLayout();

            this.tvCommands = new TreeView { Name = "tvCommands", Location = new Point(8, 8), Size = new Size(230, 544), HideSelection = false };
            this.tvCommands.Nodes.Add(group("Device", "Firmware Version", "Get Serial Number", "Ping Device", "Reboot Device",
                "Enable Passthrough", "Disable Passthrough", "Send NEO Command", "Send Data Command", "Auto Poll", "Poll On Demand",
                "Get DRS", "Self Check", "Update Firmware", "Get Terminal Data  ", "Save Terminal Data  ",
                "Set Config #1", "Set Config #2", "Set Config #3", "Set Config #4", "Set Config #5", "Execute RKI"));
            this.tvCommands.Nodes.Add(group("MSR", "Start MSR", "Cancel MSR", "USB KB Mode", "USB HID Mode"));
            this.tvCommands.Nodes.Add(group("ICC", "Get ICC Reader Status", "Power On ICC", "Power Off ICC", "Send APDU"));
            this.tvCommands.Nodes.Add(group("EMV", "Kernel Version", "Kernel Checksum", "Config Checksum", "Start EMV Trans",
                "Authenticate EMV Trans", "Complete EMV Trans", "Cancel EMV Trans", "Retrieve Tags", "Start CTLS Trans",
                "Cancel CTLS Trans", "Get Terminal Data", "Save Terminal Data", "Get Terminal Data ", "Save Terminal Data ",
                "Get All Config Groups "));
            this.tvCommands.Nodes.Add(group("AID", "Retrieve AID", "Remove AID", "List AID", "Save AID", "Remove All AID",
                "Load Default AID", "Retrieve AID ", "Remove AID ", "List AID ", "Save AID ", "Remove All AID ", "Load Default AID "));
            this.tvCommands.Nodes.Add(group("CAPK", "Retrieve CAPK", "Remove CAPK", "List CAPK", "Save CAPK", "Remove All CAPK",
                "Load Default CAPK", "Retrieve CAPK ", "Remove CAPK ", "List CAPK ", "Save CAPK ", "Remove All CAPK ", "Load Default CAPK "));
            this.tvCommands.Nodes.Add(group("CRL", "Remove CRL", "List CRL", "Save CRL", "Remove All CRL"));
            this.tvCommands.ExpandAll();
            this.tvCommands.AfterSelect += new TreeViewEventHandler(this.tvCommands_AfterSelect);

            this.neoPanel = panel("neoPanel",
                this.tbNeoCommand = input("tbNeoCommand", 0, 60),
                this.tbNeoSubCommand = input("tbNeoSubCommand", 70, 60),
                this.tbNeoData = input("tbNeoData", 140, 460));
            this.ngaPanel = panel("ngaPanel", this.tbNGACommand = input("tbNGACommand", 0, 600));
            this.panelAPDU = panel("panelAPDU", this.tbAPDU = input("tbAPDU", 0, 600));
            this.panelTrans = panel("panelTrans",
                this.tbAmount = input("tbAmount", 0, 90),
                this.tbAmtOther = input("tbAmtOther", 100, 90),
                this.tbType = input("tbType", 200, 50),
                this.tbTimeout = input("tbTimeout", 260, 50),
                this.tbAuthCode = input("tbAuthCode", 320, 80),
                this.tbTags = input("tbTags", 410, 190));
            this.panelAID = panel("panelAID",
                this.tbAIDName = input("tbAIDName", 0, 200),
                this.tbAIDValue = input("tbAIDValue", 210, 390));
            this.panelTerm = panel("panelTerm", this.tbTerm = input("tbTerm", 0, 600));
            this.panelCAPK = panel("panelCAPK", this.tbCAPK = input("tbCAPK", 0, 600));
            this.panelCRL = panel("panelCRL", this.tbCRL = input("tbCRL", 0, 600));
            this.panelRetrieveTags = panel("panelRetrieveTags", this.tbRetrieveTags = input("tbRetrieveTags", 0, 600));

            this.btnExecuteCommand = new Button { Name = "btnExecuteCommand", Text = "Execute", Location = new Point(248, 44), Size = new Size(100, 26) };
            this.btnExecuteCommand.Click += new EventHandler(this.btnExecuteCommand_Click);
            this.decryptButton = new Button { Name = "decryptButton", Text = "Decrypt", Location = new Point(356, 44), Size = new Size(100, 26) };
            this.decryptButton.Click += new EventHandler(this.decryptButton_Click);

            this.tbOutput = new TextBox
            {
                Name = "tbOutput",
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                WordWrap = false,
                ReadOnly = true,
                Location = new Point(248, 78),
                Size = new Size(620, 474)
            };

            this.openFW = new OpenFileDialog();

            this.Controls.AddRange(new Control[] { this.tvCommands, this.neoPanel, this.ngaPanel, this.panelAPDU, this.panelTrans,
                this.panelAID, this.panelTerm, this.panelCAPK, this.panelCRL, this.panelRetrieveTags,
                this.btnExecuteCommand, this.decryptButton, this.tbOutput });
            this.Name = "UniPayI_V_SDKDemo";
            this.Text = "UniPay I V SDK Demo";
            this.ClientSize = new Size(880, 560);
            this.ResumeLayout(false);
        }

        private static TreeNode group(string name, params string[] commands)
        {
            TreeNode node = new TreeNode(name);
            foreach (string command in commands)
                node.Nodes.Add(command);
            return node;
        }

        // A hidden input panel; every panel sits in the same place above the buttons.
        private static Panel panel(string name, params TextBox[] inputs)
        {
            Panel p = new Panel { Name = name, Location = new Point(248, 8), Size = new Size(620, 30), Visible = false };
            p.Controls.AddRange(inputs);
            return p;
        }

        private static TextBox input(string name, int x, int width)
        {
            return new TextBox { Name = name, Location = new Point(x, 4), Size = new Size(width, 22) };
        }
    }
}
