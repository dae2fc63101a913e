/*
 * Debug tab that parses pasted raw bytes as a run of descriptors and shows each header and payload
 * decoded, in hex and as ASCII, in a popup. The radio buttons choose whether the input is read as
 * Netmon text or as a hex string, and the text box is read and cleared only while m is held. The
 * other buttons show the servent manager's details and run a memory collection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using System.Text;
using CalleLix.Swapper.P2PStack;

namespace CalleLix.Swapper.Swapper
{
	public class DebugTabPage : TabPageBase
	{
    private CalleLix.ZALDETOR.Forms.GoButton buttonGo;
    private CalleLix.ZALDETOR.Forms.XButton buttonClear;
    private System.Windows.Forms.TextBox textBoxInput;
    private CalleLix.ZALDETOR.Forms.XButton buttonServentInfo;
    private System.Windows.Forms.RadioButton radioButtonNetmon;
    private System.Windows.Forms.RadioButton radioButtonHex;
    private CalleLix.ZALDETOR.Forms.XButton buttonGC;
    private CalleLix.ZALDETOR.Forms.ControlBar controlBar1;
    private System.ComponentModel.Container components = null;

		public DebugTabPage()
		{
			InitializeComponent();
      buttonClear.Image = Images.Clear;
      buttonServentInfo.Image = Images.Info;
		}

		protected override void Dispose( bool disposing )
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		protected void buttonServentInfo_Click(object sender, System.EventArgs e)
		{
			DebugMessages.Assert(!this.InvokeRequired);
			TextPopup.Create(App.Instance,"Servent Info",App.Instance.serventManager.ToString(true),true,true);
		}

		protected void buttonClear_Click(object sender, System.EventArgs e)
		{
			DebugMessages.Assert(!this.InvokeRequired);
			m.WaitOne();
			this.textBoxInput.Text = "";
			m.ReleaseMutex();
		}

		protected void buttonGo_Click(object sender, System.EventArgs e)
		{
			DebugMessages.Assert(!this.InvokeRequired);
			StringBuilder sb = new StringBuilder();
			m.WaitOne();
			string s = this.textBoxInput.Text;
			m.ReleaseMutex();
			byte[] rrg;
			if (radioButtonNetmon.Checked)
			{
        rrg = Raw.NetmonText2Buf(s);
			}
			else
			{
				// Spaces, tabs and line breaks are stripped, so hex split across lines still
				// decodes.
				s = s.Replace(" ","").Replace("\r","").Replace("\t","").Replace("\n","");
				rrg = Base16.Decode(s);
			}
			byte[] msg = new byte[DescriptorHeader.SpecLength];
			int l=0;
			try
			{
				// Each pass takes one fixed-length header, then the payload length it declares;
				// trailing bytes too few for a header are left unparsed without a message.
				while (rrg.Length - l >= DescriptorHeader.SpecLength)
				{
					Array.Copy(rrg,l,msg,0,msg.Length);
					l += msg.Length;
					DescriptorHeader hdr = new DescriptorHeader(msg,true);
					sb.AppendFormat("{0}\n",hdr.ToString());
					sb.AppendFormat("{0}\n",Base16.Encode(hdr.GetRawData()));
					// With a declared payload of 10 bytes and only 4 left, this reports 6 missing
					// bytes and stops.
					if (l + hdr.PayloadLength > rrg.Length)
					{
						sb.AppendFormat("Not enough data for payload.  Missing {0} bytes\n",hdr.PayloadLength - (rrg.Length - l));
						break;
					}
					byte[] payload = new byte[hdr.PayloadLength];
					Array.Copy(rrg,l,payload,0,payload.Length);
					l += hdr.PayloadLength;
					Payload p = Payload.Construct(hdr,payload);
					sb.AppendFormat("{0}\n",p.ToString());
					sb.AppendFormat("{0}\n",Base16.Encode(p.GetRawData()));
          sb.AppendFormat("{0}\n", Raw.Buf2ASCIIString(p.GetRawData()));
          sb.Append("--------------------------\n");

				}
			}
			catch (Exception ex)
			{
				// A parse failure ends the loop and its text is added after the results so far,
				// and the popup is still shown.
				sb.Append(ex.ToString());
			}
			TextPopup.Create(App.Instance,"Debug Info",sb.ToString(),true,true);

		}

    private void InitializeComponent()
    {
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof (DebugTabPage));
      this.textBoxInput = new System.Windows.Forms.TextBox();
      this.buttonGo = new CalleLix.ZALDETOR.Forms.GoButton();
      this.buttonClear = new CalleLix.ZALDETOR.Forms.XButton();
      this.buttonServentInfo = new CalleLix.ZALDETOR.Forms.XButton();
      this.radioButtonNetmon = new System.Windows.Forms.RadioButton();
      this.radioButtonHex = new System.Windows.Forms.RadioButton();
      this.buttonGC = new CalleLix.ZALDETOR.Forms.XButton();
      this.controlBar1 = new CalleLix.ZALDETOR.Forms.ControlBar();
      this.controlBar1.SuspendLayout();
      this.SuspendLayout();
      // 
      // textBoxInput
      // 
      this.textBoxInput.AcceptsReturn = true;
      this.textBoxInput.Dock = System.Windows.Forms.DockStyle.Fill;
      this.textBoxInput.Location = new System.Drawing.Point(0, 32);
      this.textBoxInput.Multiline = true;
      this.textBoxInput.Name = "textBoxInput";
      this.textBoxInput.ScrollBars = System.Windows.Forms.ScrollBars.Both;
      this.textBoxInput.Size = new System.Drawing.Size(782, 514);
      this.textBoxInput.TabIndex = 100;
      this.textBoxInput.Text = "";
      // 
      // buttonGo
      // 
      this.buttonGo.Cursor = System.Windows.Forms.Cursors.Hand;
      this.buttonGo.ForeColor = System.Drawing.SystemColors.ControlText;
      this.buttonGo.Image = ((System.Drawing.Bitmap) (resources.GetObject("buttonGo.Image")));
      this.buttonGo.ImageHovering = null;
      this.buttonGo.ImagePressed = null;
      this.buttonGo.ImagePressing = null;
      this.buttonGo.Location = new System.Drawing.Point(88, 8);
      this.buttonGo.Name = "buttonGo";
      this.buttonGo.Pressed = false;
      this.buttonGo.Size = new System.Drawing.Size(51, 26);
      this.buttonGo.TabIndex = 1;
      this.buttonGo.Text = "&Go";
      this.buttonGo.ToolTipText = null;
      this.buttonGo.Click += new System.EventHandler(this.buttonGo_Click);
      // 
      // buttonClear
      // 
      this.buttonClear.Cursor = System.Windows.Forms.Cursors.Hand;
      this.buttonClear.ForeColor = System.Drawing.SystemColors.ControlText;
      this.buttonClear.Image = null;
      this.buttonClear.ImageHovering = null;
      this.buttonClear.ImagePressed = null;
      this.buttonClear.ImagePressing = null;
      this.buttonClear.Location = new System.Drawing.Point(0, 8);
      this.buttonClear.Name = "buttonClear";
      this.buttonClear.Pressed = false;
      this.buttonClear.Size = new System.Drawing.Size(40, 23);
      this.buttonClear.TabIndex = 0;
      this.buttonClear.Text = "&Clear";
      this.buttonClear.ToolTipText = null;
      this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
      // 
      // buttonServentInfo
      // 
      this.buttonServentInfo.Cursor = System.Windows.Forms.Cursors.Hand;
      this.buttonServentInfo.ForeColor = System.Drawing.SystemColors.ControlText;
      this.buttonServentInfo.Image = null;
      this.buttonServentInfo.ImageHovering = null;
      this.buttonServentInfo.ImagePressed = null;
      this.buttonServentInfo.ImagePressing = null;
      this.buttonServentInfo.Location = new System.Drawing.Point(176, 8);
      this.buttonServentInfo.Name = "buttonServentInfo";
      this.buttonServentInfo.Pressed = false;
      this.buttonServentInfo.Size = new System.Drawing.Size(74, 23);
      this.buttonServentInfo.TabIndex = 3;
      this.buttonServentInfo.Text = "Servent &Info";
      this.buttonServentInfo.ToolTipText = null;
      this.buttonServentInfo.Click += new System.EventHandler(this.buttonServentInfo_Click);
      // 
      // radioButtonNetmon
      // 
      this.radioButtonNetmon.Location = new System.Drawing.Point(376, 12);
      this.radioButtonNetmon.Name = "radioButtonNetmon";
      this.radioButtonNetmon.Size = new System.Drawing.Size(112, 16);
      this.radioButtonNetmon.TabIndex = 10;
      this.radioButtonNetmon.Text = "MS &Netmon";
      // 
      // radioButtonHex
      // 
      this.radioButtonHex.Checked = true;
      this.radioButtonHex.Location = new System.Drawing.Point(476, 12);
      this.radioButtonHex.Name = "radioButtonHex";
      this.radioButtonHex.Size = new System.Drawing.Size(144, 16);
      this.radioButtonHex.TabIndex = 11;
      this.radioButtonHex.TabStop = true;
      this.radioButtonHex.Text = "He&x String";
      // 
      // buttonGC
      // 
      this.buttonGC.Cursor = System.Windows.Forms.Cursors.Hand;
      this.buttonGC.ForeColor = System.Drawing.SystemColors.ControlText;
      this.buttonGC.Image = null;
      this.buttonGC.ImageHovering = null;
      this.buttonGC.ImagePressed = null;
      this.buttonGC.ImagePressing = null;
      this.buttonGC.Location = new System.Drawing.Point(280, 8);
      this.buttonGC.Name = "buttonGC";
      this.buttonGC.Pressed = false;
      this.buttonGC.Size = new System.Drawing.Size(56, 23);
      this.buttonGC.TabIndex = 4;
      this.buttonGC.Text = "GC&ollect";
      this.buttonGC.ToolTipText = null;
      this.buttonGC.Click += new System.EventHandler(this.buttonGC_Click);
      // 
      // controlBar1
      // 
      this.controlBar1.Controls.Add(this.buttonGC);
      this.controlBar1.Controls.Add(this.radioButtonHex);
      this.controlBar1.Controls.Add(this.radioButtonNetmon);
      this.controlBar1.Controls.Add(this.buttonServentInfo);
      this.controlBar1.Controls.Add(this.buttonGo);
      this.controlBar1.Controls.Add(this.buttonClear);
      this.controlBar1.Dock = System.Windows.Forms.DockStyle.Top;
      this.controlBar1.Name = "controlBar1";
      this.controlBar1.Size = new System.Drawing.Size(782, 32);
      this.controlBar1.TabIndex = 12;
      // 
      // DebugTabPage
      // 
      this.Controls.Add(this.textBoxInput);
      this.Controls.Add(this.controlBar1);
      this.Name = "DebugTabPage";
      this.Size = new System.Drawing.Size(782, 546);
      this.controlBar1.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    private void buttonGC_Click(object sender, EventArgs e)
    {
      MemoryManagement.Collect();
    }

    }
}
