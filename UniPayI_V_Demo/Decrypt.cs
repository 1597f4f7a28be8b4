/*
 * Shows a small window with a text box, a button and a label, all built in code in the
 * constructor. Clicking the button passes the box's text, with true as the second argument, to
 * PKIWeb.CryptorEngine.Decrypt and puts the returned string in the label. If that call throws, the
 * label shows "Decrypt failed: " followed by the exception's message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace USDKDemo
{
    /// <summary>Decrypts text made by PKIWeb.CryptorEngine.Encrypt and shows the clear text or the error.</summary>
    public class Decrypt : Form
    {
        private readonly TextBox tbCipher;
        private readonly Button btnDecrypt;
        private readonly Label lblResult;

        public Decrypt()
        {
            tbCipher = new TextBox { Name = "tbCipher", Location = new Point(8, 8), Size = new Size(380, 22) };
            btnDecrypt = new Button { Name = "btnDecrypt", Text = "Decrypt", Location = new Point(396, 7), Size = new Size(80, 24) };
            lblResult = new Label { Name = "lblResult", Location = new Point(8, 40), Size = new Size(468, 80) };
            btnDecrypt.Click += new EventHandler(btnDecrypt_Click);
            Controls.AddRange(new Control[] { tbCipher, btnDecrypt, lblResult });
            Text = "Decrypt";
            ClientSize = new Size(484, 128);
        }

        private void btnDecrypt_Click(object sender, EventArgs e)
        {
            // Every exception type is caught, so a bad input ends up as text in the label and the
            // window stays open.
            try
            {
                lblResult.Text = PKIWeb.CryptorEngine.Decrypt(tbCipher.Text, true);
            }
            catch (Exception ex)
            {
                lblResult.Text = "Decrypt failed: " + ex.Message;
            }
        }
    }
}
