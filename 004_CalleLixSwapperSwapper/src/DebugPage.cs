/*
 * A debug page that hosts one multiline text box and exposes page tasks through Task attributes:
 * showing servent-manager details, forcing a collection, clearing the box and decoding its
 * contents. Go reads the box text and turns it into bytes according to the Input field, either
 * NetMon text or hex digits. It then walks the buffer as a run of descriptor headers, each
 * followed by its payload, and shows the decoded results in a popup.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack;
using CalleLix.ZALDETOR.Forms;

namespace CalleLix.Swapper.Swapper
{
	public partial class DebugPage : PageBase
	{
		private System.ComponentModel.Container components = null;
        private System.Windows.Forms.TextBox textBoxInput;
		
		/// <summary>
		/// The base class receives the page title and the Debug icon from the shared page image
		/// list.
		/// </summary>
		public DebugPage() : base("Debug", Images.PageIcons.LargeImageList.Images[(int)Images.PageIcons.Icon.Debug])
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components!=null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		[Task("Page Tasks", "Servent Info...")]
		public void ServentInfo()
		{
			// The caller must already be on the UI thread; nothing here marshals the call.
			DebugMessages.Assert(!InvokeRequired);
			TextPopup.Create(App.Instance, "Servent Info", App.Instance.serventManager.ToString(true), true, true);
		}

		[Task("Page Tasks", "Garbage Collection")]
		public void GC_Click()
		{
			MemoryManagement.Collect();
		}

		[Task("Page Tasks", "Clear")]
		public void Clear_Click()
		{
			DebugMessages.Assert(!InvokeRequired);
            m.WaitOne();
            textBoxInput.Text = "";
            m.ReleaseMutex();
		}

        public enum InputType
        {
            NetMon,
            Hexidecimal
        }

		[Task("Random", "Go")]
		public void Go()
		{
			// The call must arrive on the UI thread, because the text box is read directly below.
			DebugMessages.Assert(!InvokeRequired);
            StringBuilder sb = new StringBuilder();
            string stemp;
            byte[] buf, dbuf;
            // A scratch buffer reused for every header, so SpecLength fixes how many bytes each
            // header consumes from the input.
            byte[] dhdat = new byte[DescriptorHeader.SpecLength];
            int pos = 0;
            m.WaitOne();
            stemp = textBoxInput.Text;
            m.ReleaseMutex();
            if (Input == InputType.NetMon)
            {
                buf = Raw.NetmonText2Buf(stemp);
            }
            else
            {
                // Hex input may be spread over lines and columns, so spaces, tabs and line breaks
                // are stripped before decoding; for example "0A 1B\r\n2C" becomes "0A1B2C".
                stemp = stemp.Replace(" ", "").Replace("\r", "").Replace("\t", "").Replace("\n", "");
                buf = Base16.Decode(stemp);
            }
            try
            {
                // The loop runs while a full header still fits, so trailing bytes shorter than a
                // header end the walk without any message.
                while (buf.Length - pos >= DescriptorHeader.SpecLength)
                {
                    Array.Copy(buf, pos, dhdat, 0, dhdat.Length);
                    pos += dhdat.Length;
                    DescriptorHeader dh = new DescriptorHeader(dhdat, true);
                    sb.AppendFormat("{0}\n", dh.ToString());
                    sb.AppendFormat("{0}\n", Base16.Encode(dh.GetRawData()));
                    // Trace: with a 100-byte buffer, pos at 23 after the header and PayloadLength
                    // 90, 23 + 90 = 113 exceeds 100, so it reports 13 missing bytes and stops.
                    if (pos + dh.PayloadLength > buf.Length)
                    {
                        sb.AppendFormat("Not enough data for payload.  Missing {0} bytes\n", dh.PayloadLength - (buf.Length - pos));
                        break;
                    }
                    dbuf = new byte[dh.PayloadLength];
                    Array.Copy(buf, pos, dbuf, 0, dbuf.Length);
                    // A payload that fails to construct only adds its exception text; pos still
                    // advances past it, so later descriptors are still decoded.
                    try
                    {
                        P2PStack.Payload p = P2PStack.Payload.Construct(dh, dbuf);
                        sb.AppendFormat("{0}\n", (p).ToString());
                        sb.AppendFormat("{0}\n", Base16.Encode((p).GetRawData()));
                        sb.AppendFormat("{0}\n", Raw.Buf2ASCIIString((p).GetRawData()));
                    }
                    catch (Exception e)
                    {
                        sb.Append(e.ToString());
                    }
                    pos += dh.PayloadLength;
                    sb.AppendFormat("----------------------- {0} Left {1} Used\n", buf.Length - pos, pos);
                }
            }
            catch (Exception e)
            {
                // Reached when header parsing throws, which ends the whole walk; the output
                // gathered so far is still shown in the popup.
                sb.Append(e.ToString());
            }
            TextPopup.Create(App.Instance, "Debug Info", sb.ToString(), true, true);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
            this.textBoxInput = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBoxInput
            // 
            this.textBoxInput.AcceptsReturn = true;
            this.textBoxInput.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxInput.Location = new System.Drawing.Point(0, 0);
            this.textBoxInput.Multiline = true;
            this.textBoxInput.Name = "textBoxInput";
            this.textBoxInput.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxInput.Size = new System.Drawing.Size(782, 546);
            this.textBoxInput.TabIndex = 100;
            this.textBoxInput.Text = "";
            // 
            // DebugPage
            // 
            this.Controls.Add(this.textBoxInput);
            this.Name = "DebugPage";
            this.Size = new System.Drawing.Size(782, 546);
            this.ResumeLayout(false);

		}

        /// <summary>
        /// Set through the Task UI; an unset field holds the first enum member, NetMon.
        /// </summary>
        [Task("Random", "Input Format")]
        public InputType Input;

		#endregion
    }
}
