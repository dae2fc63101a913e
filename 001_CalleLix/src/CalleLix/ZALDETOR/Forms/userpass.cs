/*
 * Shows a modal dialog that asks for a user name and password, offering the names already
 * remembered for a location and realm. Remembered credentials live in one DataTable shared by
 * every caller. The nested Vs class loads that table on first use from an encrypted XML file
 * through DataEnvelope with the static Key and IV. It writes the table back by encrypting to a
 * temporary file that then replaces the target. Go with a location and realm reads the matching
 * rows, runs the dialog and, when Remember is ticked, deletes differing rows and adds the new
 * pair, which saves the whole table.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR.Crypto;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// Summary description for UserPass.
	/// </summary>
	public class UserPass : System.Windows.Forms.Form
	{
		public sealed class Vs
		{
			private Vs() { }
			public class TablesNames
			{
				public const string Authentication = "Authentication";
			}
			public class Fields
			{
				public class Authentication
				{
					public const string Location = "Location";
					public const string Realm = "Realm";
					public const string Username = "Username";
					public const string Password = "Password";
				}
			}
			/// <summary>
			/// Read only on the first successful table load and as the default target of Save; a
			/// null name makes the load fall back to an in-memory table.
			/// </summary>
			public static string PasswordDatabaseFilename=null;
			internal static DataTable PasswordTable=null;
			/// <summary>
			/// Guards only the one-time load; every later read or write of the table locks on the
			/// DataTable itself.
			/// </summary>
			static object oLock = new Object();
			/// <summary>
			/// Defaults for Save when it is passed null, and the key pair used for the first load.
			/// </summary>
			public static byte[] Key;
			public static byte[] IV;
			/// <summary>
			/// Loads the table once under the lock and shares it after that. A missing or unnamed
			/// file leaves a new empty table; any other exception from Load, such as a failed decrypt, is
			/// published and null is returned so the next call tries again. If the
			/// file has no Authentication table, Load returns null and the next call tries to load
			/// again.
			/// </summary>
			internal static DataTable GetPasswordTable()
			{
				DataTable dt;
				lock (oLock)
				{
					if (null == PasswordTable)
					{
						try
						{
							PasswordTable = Load(PasswordDatabaseFilename, Key, IV);
						}
						catch (Exception e) when (e is System.IO.FileNotFoundException || e is System.IO.DirectoryNotFoundException || e is ArgumentNullException)
						{
							// No file yet, so the next Save creates it from this empty table; with no
							// file named, the table is kept in memory only.
							PasswordTable = CreateAuthenticationTable(null);
						}
						catch (Exception e)
						{
							// The file exists but could not be read, so it is left untouched.
							ExceptionManager.Publish(e);
						}
					}
					dt = PasswordTable;
				}
				return dt;
			}
			internal static DataTable CreateAuthenticationTable(string Tablename)
			{
				if (null == Tablename)
				{
					Tablename = Vs.TablesNames.Authentication;
				}
				DataTable dt = new DataTable(Tablename);
				dt.Columns.AddRange(new DataColumn[] 
									{ 
										new DataColumn( Vs.Fields.Authentication.Location, System.Type.GetType("System.String")),
										new DataColumn( Vs.Fields.Authentication.Realm, System.Type.GetType("System.String")),
										new DataColumn( Vs.Fields.Authentication.Username, System.Type.GetType("System.String")),
										new DataColumn( Vs.Fields.Authentication.Password, System.Type.GetType("System.String"))
									});
				return dt;
			}
			/// <summary>
			/// Returns the table named Authentication from the decrypted XML, or null when the file
			/// holds no such table; errors from opening or decrypting go to the caller.
			/// </summary>
			internal static DataTable Load(string Filename, byte[] Key, byte[] IV)
			{
				System.IO.Stream fs=null;
				System.IO.Stream ms=null;
				try
				{
					fs = System.IO.File.OpenRead(Filename);
					DataSet ds = new DataSet();
					ms = DataEnvelope.Decrypt(new CryptoInfo(null, Key, IV), fs);
					ds.ReadXml(ms);
					return ds.Tables[Vs.TablesNames.Authentication];
				}
				finally
				{
					// Both streams are closed even when ReadXml throws, the decrypted stream
					// first.
					if (null!=ms)
						ms.Close();
					if (null!=fs)
						fs.Close();
				}
			}
			internal static void Save(DataTable dt, string Filename, byte[] Key, byte[] IV)
			{
				// Locks the table so no row is added while it is being serialized.
				lock(dt)
				{
					if (null==Filename)
						Filename = PasswordDatabaseFilename;
					if (null==Key)
						Key = UserPass.Vs.Key;
					if (null==IV)
						IV = UserPass.Vs.IV;
					string FilenameTmp=null;
					System.IO.Stream fs2=null;
					try
					{
						// A DataTable can belong to only one DataSet, so a table wrapped here
						// stays in that set and later saves reuse it.
						DataSet ds = dt.DataSet;
						if (null==ds)
						{
							ds = new DataSet();
							ds.Tables.Add(dt);
						}
						System.IO.MemoryStream ms = new System.IO.MemoryStream();
						// The schema is written with the data so that ReadXml in Load rebuilds the
						// four string columns.
						ds.WriteXml(ms, XmlWriteMode.WriteSchema);
						// Rewound so the encryption reads the XML from its start.
						ms.Position = 0;
						FilenameTmp = System.IO.Path.GetTempFileName();
						fs2 = System.IO.File.Create(FilenameTmp);
						DataEnvelope.Encrypt(new CryptoInfo(null, Key, IV), ms, fs2, 16u);
						fs2.Close();
						fs2 = null;
						// The old file is deleted only after the encrypted copy is complete, so a
						// failure before this point leaves it untouched.
						Stuff.FileDelete(Filename);
						System.IO.File.Move(FilenameTmp, Filename);
						// Cleared after the move so the finally block does not delete the file now
						// in its final place.
						FilenameTmp = null;
					}
					finally
					{
						if (null!=fs2)
							fs2.Close();
						if (Stuff.StringHasData(FilenameTmp))
							Stuff.FileDelete(FilenameTmp);
					}
				}
			}
		}
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label labelMessage;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private PasswordBox textBoxPass;
		private System.Windows.Forms.ComboBox comboBoxUser;
		private System.Windows.Forms.CheckBox checkBoxRemember;
		private bool CompletedOK = false;
		/// <summary>
		/// Kept in the same order and count as the combo box items, so a selected index can look up
		/// its password here.
		/// </summary>
		private ArrayList aExisting = new ArrayList();

		public UserPass()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.Icon = null;
		}
		
		/// <summary>
		/// Sorts the entries, drops those with no user name and fills the combo box from the rest.
		/// </summary>
		public void SetExisting(UsernamePassword[] Existing)
		{
			comboBoxUser.Items.Clear();
			aExisting = new ArrayList(Existing);
			aExisting.Sort();
			for (int x=0; x<aExisting.Count; x++)
			{
				UsernamePassword up = (UsernamePassword)aExisting[x];
				if (Stuff.StringHasNoData(up.Username))
				{
					// Stepping x back revisits the entry that shifted into this slot, so the list
					// and the combo box stay aligned.
					aExisting.RemoveAt(x); x--;
					continue;
				}
				comboBoxUser.Items.Add(up.Username);
			}
			// Cleared so an empty list shows no password, since the designer leaves placeholder
			// text in the box.
			textBoxPass.Text = "";
			if (comboBoxUser.Items.Count>0)
				comboBoxUser.SelectedIndex = 0;
		}
		private static string FilterValue(string s)
		{
			// Doubles single quotes so a value can sit inside the quoted literals of a
			// DataTable.Select expression; O'Neil becomes 'O''Neil'.
			return (null==s) ? s : s.Replace("'", "''");
		}
		/// <summary>
		/// Returns the stored pairs for one location and realm, or an empty array when the table is
		/// missing or the query fails; the failure is published.
		/// </summary>
		public static UsernamePassword[] GetExisting(string Location, string Realm)
		{
			ArrayList al = new ArrayList();
			DataTable dt=null;
			try
			{
				dt = UserPass.Vs.GetPasswordTable();
				string Filter = String.Format("{0}='{1}' and {2}='{3}'", 
					UserPass.Vs.Fields.Authentication.Location, FilterValue(Location), 
					UserPass.Vs.Fields.Authentication.Realm, FilterValue(Realm));
				// If the table could not be loaded dt is null, lock throws, and the catch below
				// turns that into an empty result.
				lock (dt)
				{
					foreach (DataRow dr in dt.Select(Filter))
					{
						al.Add(new UsernamePassword((string)dr[UserPass.Vs.Fields.Authentication.Username],
							(string)dr[UserPass.Vs.Fields.Authentication.Password]));
					}
				}
			}
			catch (Exception e)
			{
				ExceptionManager.Publish(e);
			}
			return (UsernamePassword[])al.ToArray(typeof(UsernamePassword));
		}
        /// <summary>
        /// Adds one row under the table lock, then saves the whole table; Save takes the same lock
        /// itself.
        /// </summary>
        public static void AddRow(string Location, string Realm, string Username, string Password)
        {
            DataTable dt = UserPass.Vs.GetPasswordTable();
            lock (dt)
            {
                DataRow dr = dt.NewRow();
                dr[UserPass.Vs.Fields.Authentication.Location] = Location;
                dr[UserPass.Vs.Fields.Authentication.Realm] = Realm;
                dr[UserPass.Vs.Fields.Authentication.Username] = Username;
                dr[UserPass.Vs.Fields.Authentication.Password] = Password;
                dt.Rows.Add(dr);
            }
            UserPass.Vs.Save(dt, null, null, null);
        }
		/// <summary>
		/// What the dialog returns when OK is pressed: the typed or chosen name, the password and
		/// the state of the Remember box.
		/// </summary>
		public class Result
		{
			public string User;
			public string Pass;
			public bool Remember;
			public Result(string User, string Pass, bool Remember)
			{
				this.User = User;
				this.Pass = Pass;
				this.Remember = Remember;
			}
		}
		/// <summary>
		/// Shows the dialog seeded with stored pairs for the location and realm, then records the
		/// answer when the user asked to remember it.
		/// </summary>
		public static Result Go(IWin32Window owner, string Title, string Message, string Location, string Realm)
		{
			Result r = Go(owner, Title, Message, GetExisting(Location, Realm));
			DataTable dt = UserPass.Vs.GetPasswordTable();
			if ((null!=r)&&r.Remember&&(null!=dt))
			{
				try
				{
					lock(dt)
					{
						string Filter = String.Format("{0}='{1}' and {2}='{3}' and {4}='{5}'", 
							UserPass.Vs.Fields.Authentication.Location, FilterValue(Location), 
							UserPass.Vs.Fields.Authentication.Realm, FilterValue(Realm),
							UserPass.Vs.Fields.Authentication.Username, FilterValue(r.User));
						bool RowIsGood = false;
						// Rows are visited in Select order; each one whose password differs from
						// the answer before a match is marked deleted, and if none matches the new
						// pair is added.
						foreach (DataRow dr in dt.Select(Filter))
						{
							if (0==r.Pass.CompareTo(dr[UserPass.Vs.Fields.Authentication.Password]))
							{
								RowIsGood = true;
								break;
							}
							dr.Delete();
						}
						if (!RowIsGood)
							AddRow(Location, Realm, r.User, r.Pass);
					}
				}
				catch (Exception e)
				{
					ExceptionManager.Publish(e);
				}
			}
			return r;
		}

		public static Result Go(IWin32Window owner, string Title, string Message, UsernamePassword[] Existing)
		{
			UserPass up = new CalleLix.ZALDETOR.Forms.UserPass();
			up.Text = Title;
			up.labelMessage.Text = Message;
			up.SetExisting(Existing);
			up.ShowDialog(owner);
			// Only the OK button sets CompletedOK, so Cancel, Escape or the close box all give
			// null.
			if (up.CompletedOK)
			{
				return new Result(up.comboBoxUser.Text, up.textBoxPass.Text, up.checkBoxRemember.Checked);
			}
			return null;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(UserPass));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.labelMessage = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.checkBoxRemember = new System.Windows.Forms.CheckBox();
			this.textBoxPass = new CalleLix.ZALDETOR.Forms.PasswordBox();
			this.comboBoxUser = new System.Windows.Forms.ComboBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Top;
			this.pictureBox1.Image = ((System.Drawing.Bitmap)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(320, 60);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// labelMessage
			// 
			this.labelMessage.AutoSize = true;
			this.labelMessage.Location = new System.Drawing.Point(8, 80);
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size(50, 13);
			this.labelMessage.TabIndex = 1;
			this.labelMessage.Text = "Message";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(8, 116);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(63, 13);
			this.label1.TabIndex = 2;
            this.label1.Text = "User name:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(8, 156);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(57, 13);
			this.label2.TabIndex = 3;
            this.label2.Text = "Password:";
			// 
			// checkBoxRemember
			// 
			this.checkBoxRemember.Checked = true;
			this.checkBoxRemember.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxRemember.Location = new System.Drawing.Point(112, 184);
			this.checkBoxRemember.Name = "checkBoxRemember";
			this.checkBoxRemember.Size = new System.Drawing.Size(160, 24);
			this.checkBoxRemember.TabIndex = 2;
            this.checkBoxRemember.Text = "&Remember my password";
			// 
			// textBoxPass
			// 
			this.textBoxPass.Location = new System.Drawing.Point(112, 152);
			this.textBoxPass.Name = "textBoxPass";
			this.textBoxPass.Size = new System.Drawing.Size(192, 18);
			this.textBoxPass.TabIndex = 1;
            this.textBoxPass.Text = "textBox1";
			// 
			// comboBoxUser
			// 
			this.comboBoxUser.Location = new System.Drawing.Point(112, 112);
			this.comboBoxUser.Name = "comboBoxUser";
			this.comboBoxUser.Size = new System.Drawing.Size(192, 21);
			this.comboBoxUser.TabIndex = 0;
			this.comboBoxUser.SelectedIndexChanged += new System.EventHandler(this.comboBoxUser_SelectedIndexChanged);
			// 
			// buttonOK
			// 
			this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOK.Location = new System.Drawing.Point(144, 232);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(72, 24);
			this.buttonOK.TabIndex = 3;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(232, 232);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(72, 24);
			this.buttonCancel.TabIndex = 4;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// UserPass
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(320, 266);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.buttonCancel,
																		  this.buttonOK,
																		  this.comboBoxUser,
																		  this.textBoxPass,
																		  this.checkBoxRemember,
																		  this.label2,
																		  this.label1,
																		  this.labelMessage,
																		  this.pictureBox1});
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UserPass";
			this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "UserPass";
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			CompletedOK = true;
			this.Close();
		}

		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			CompletedOK = false;
			this.Close();
		}

		private void comboBoxUser_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			int x = comboBoxUser.SelectedIndex;
			// An index of -1 means no list entry is selected, so no stored password applies.
			if (-1==x)
			{
				textBoxPass.Text = "";
			}
			else
			{
				UsernamePassword up = (UsernamePassword)this.aExisting[x];
				textBoxPass.Text = up.Password;
			}
		}
	}
}
