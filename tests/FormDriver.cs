using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using UniPayI_V_Demo;

namespace Security.Tests
{
    // Drives the demo window as a user does: picks a node of the command tree, types into the
    // panel's boxes, presses Execute and reads the output box.
    public sealed class FormDriver : IDisposable
    {
        public readonly UniPayI_V_SDKDemo Form = new UniPayI_V_SDKDemo();

        public FormDriver()
        {
            Form.Show();
            Application.DoEvents();
        }

        public T Find<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true).Single();
        }

        public TextBox Output { get { return Find<TextBox>("tbOutput"); } }

        // Selects the node with this exact label, fills the named boxes (name, text, name, text...)
        // and presses Execute; returns what the command wrote.
        public string Run(string label, params string[] inputs)
        {
            TreeView tree = Form.Controls.Find("tvCommands", true).OfType<TreeView>().Single();
            Output.Clear();
            tree.SelectedNode = null;
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>())).First(n => n.Text == label);
            for (int i = 0; i + 1 < inputs.Length; i += 2)
                Find<TextBox>(inputs[i]).Text = inputs[i + 1];
            Form.Controls.Find("btnExecuteCommand", true).OfType<Button>().Single().PerformClick();
            Application.DoEvents();
            return Output.Text;
        }

        // Pumps the window's messages until the output holds the text or the time runs out.
        public bool WaitFor(string text, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!Output.Text.Contains(text) && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return Output.Text.Contains(text);
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
