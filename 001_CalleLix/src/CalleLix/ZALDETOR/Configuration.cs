/*
 * Builds a Windows Forms settings editor from an XML layout tree, and reads and writes the edited
 * values as a settings XML document. The first Load resolves each var element of the layout into a
 * VarInfo keyed by varname, so AddAssembly must be called before that. Resolution goes through the
 * name-to-object dictionary given to the constructor or through the registered assemblies.
 * CreateForm walks the layout recursively, choosing a builder by element name and passing a
 * running y position by reference so controls stack downward. Submit copies control contents back
 * into the variables by matching control names, and Save writes the saveable variables, encrypting
 * those marked crypto with Key and IV.
 */
namespace CalleLix.ZALDETOR {
	using System;
	using System.Xml;

	using System.Windows.Forms;
	using System.Drawing;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Reflection;
	using System.Text;
    using System.IO;
    using Microsoft.ApplicationBlocks.ExceptionManagement;
    using CalleLix.ZALDETOR.Crypto;
    using CalleLix.ZALDETOR.Forms;

	public class Configuration {
        /// <summary>
        /// XML attribute lookup is case-sensitive, so the layout must spell each attribute exactly
        /// as these constants do, including the mixed-case "AlwaysSave".
        /// </summary>
        public class XmlStrings
        {
            public const string AttrAssembly = "assembly";
            public const string AttrHidden = "hidden";
            public const string AttrAlwaysSave = "AlwaysSave";
            public const string AttrViewPermission = "viewpermission";
            public const string AttrToolTip = "tooltip";
            public const string AttrEnabled = "enabled";
            public const string AttrCrypto = "crypto";
            public const string AttrName = "name";
            public const string AttrVarName = "varname";
        }

        /// <summary>
        /// Shared by every instance; when true, form creation, Submit and Load write per-variable
        /// trace lines.
        /// </summary>
        public static bool DebugMode = false;
        private const string DebugMessagePrefix = "Configuration: ";

        /// <summary>
        /// Set by the public CreateForm; when true, Submit ends by calling Save on FileName.
        /// </summary>
        private bool SaveOnSubmit;

		public readonly string FileName;

		/// <summary>
		/// Layout text that the Document property reparses into a fresh XmlDocument on every
		/// access.
		/// </summary>
		private string XMLTree;

		/// <summary>
		/// Looked up by the part of a varname to the left of the dot split made by
		/// Stuff.StringSides; the value found is the object whose member VarInfo.Create resolves.
		/// </summary>
		private IDictionary htNameVariablePairs;

        /// <summary>
        /// Set by Init so that a second call throws SingleCallException.
        /// </summary>
        private bool InitCalled_p = false;

        /// <summary>
        /// Yields null when the attribute is absent, which callers treat as "use the default".
        /// </summary>
        static public string GetAttr(XmlNode n, string Attr)
        {
            XmlAttribute a = n.Attributes[Attr];
            return null == a ? null : a.Value;
        }

        private XmlDocument Document
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(XMLTree);
                return doc;
            }
        }

        /// <summary>
        /// Key and IV are read at call time, so values assigned to them later apply to the next
        /// encrypt or decrypt.
        /// </summary>
        public Crypto.CryptoInfo CreateCryptoInfo()
        {
            Crypto.CryptoInfo o = new CalleLix.ZALDETOR.Crypto.CryptoInfo(null, Key, IV);
            return o;
        }

        /// <summary>
        /// Filled only by Init, and read by form creation, Submit, Save and Load.
        /// </summary>
        private IDictionary VarInfoByVarName = new Hashtable();
        /// <summary>
        /// Holds the IConfigPageControl custom controls of the current form. The public CreateForm
        /// resets it, Submit saves through it and RejectChanges reverts through it.
        /// </summary>
        private ArrayList ConfigPageControls = new ArrayList();
        /// <summary>
        /// Gap added after each variable, heading and custom control; CreateFormOptionsTree sets it
        /// to zero while it builds its own subtree.
        /// </summary>
        private int VerticalSpacing = CalleLix.ZALDETOR.Forms.FormStuff.VertSpace;

		public Configuration(string FileName, string XMLTree, IDictionary htNameVariablePairs) {
			this.FileName=FileName;
			this.XMLTree=XMLTree;
			this.htNameVariablePairs=htNameVariablePairs;
		}

        public byte[] IV = null;
        public byte[] Key = null;

        /// <summary>
        /// Resolves every var element anywhere in the layout and records its crypto and AlwaysSave
        /// flags, where only the exact string "true" counts. It returns the nodes it could not
        /// resolve. A repeated varname throws inside the try, so the repeat is caught and returned
        /// as deferred while the first registration stays. For example, two var nodes with varname
        /// "A.B" give one entry and one deferred node. A null VarInfo or any other failure also
        /// defers the node.
        /// </summary>
        private XmlNode[] Init()
        {
            if (InitCalled_p)
            {
                throw new SingleCallException();
            }
            ArrayList Deferred = new ArrayList();
            // The flag is set before resolution, so even a call that fails partway counts as the
            // single allowed call.
            InitCalled_p = true;

            XmlDocument doc = Document;
            foreach (XmlNode n2 in doc.SelectNodes("//var"))
            {
                string VarName = GetAttr(n2, XmlStrings.AttrVarName);
                string Assembly = GetAttr(n2, XmlStrings.AttrAssembly);
                try
                {
                    if (VarInfoByVarName.Contains(VarName))
                    {
                        throw new ArgumentException("Already Loaded");
                    }
                    VarInfo vi = VarInfoFromProperName(VarName, Assembly);
                    if (null != vi)
                    {
                        vi.Crypto = true == (GetAttr(n2, XmlStrings.AttrCrypto)=="true");
                        vi.AlwaysSave = true == (GetAttr(n2, XmlStrings.AttrAlwaysSave)=="true");
                        VarInfoByVarName[VarName] = vi;
                        continue;
                    }
                } catch (Exception) {}
                Deferred.Add(n2);
            }
            return (XmlNode[])Deferred.ToArray(typeof(XmlNode));
        }

		/// <summary>
		/// Keeps only the text after the last dot before spacing it out, so a name with no dot is
		/// used whole.
		/// </summary>
		public static string NameFromVarName(string varname) {
			string ret=varname;
			int loc;
			loc = ret.LastIndexOf('.');
			if (loc >= 0) ret=ret.Substring(loc+1);
			return Stuff.SpacedStringFromCamelString(ret);
		}

        /// <summary>
        /// Maps each created TabPage to its build arguments, so TabPageChanged can fill a page the
        /// first time it is selected.
        /// </summary>
        private readonly IDictionary TabPageDelayLoadArgsByTabPage = new HybridDictionary();

        private class TabPageDelayLoadArgs
        {
            public readonly Configuration Config;
            public readonly TabPage tp;
            public readonly IDictionary htViewPermissions;
            public readonly System.Xml.XmlNode el;
            public bool Loaded;

            /// <summary>
            /// Builds the page's controls at most once, from the form's top-left origin. Loaded is
            /// set before building, so a page whose build fails is published once and not retried.
            /// </summary>
            public void Load()
            {
                if (Loaded) return;
                Loaded = true;
                int x = FormStuff.xStart, y = FormStuff.yStart;
                try
                {
                    Config.CreateFormFromChildren(htViewPermissions, el, tp, x, ref y);
                }
                catch (Exception e)
                {
                    ExceptionManager.Publish(e);
                }
            }

            public TabPageDelayLoadArgs(Configuration config, TabPage tp, IDictionary htViewPermissions, XmlNode el)
            {
                this.Config=config;
                this.tp=tp;
                this.el=el;
                this.htViewPermissions=htViewPermissions;
            }
        }

        /// <summary>
        /// Each child except comments goes to CreateForm in document order, all sharing the same y
        /// by reference, so siblings are placed one below another.
        /// </summary>
        protected virtual void CreateFormFromChildren(IDictionary htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
        {
            if (el.HasChildNodes)
            {
                foreach (XmlNode n2 in el.ChildNodes)
                {
                    if (!(n2 is XmlComment))
                    {
                        this.CreateForm(htViewPermissions, n2, cParent, x, ref y);
                    }
                }
            }
        }

        /// <summary>
        /// The explicit name attribute wins; otherwise the label comes from the varname.
        /// </summary>
        private string GetName(XmlNode el, string varname)
        {
            string Name = GetAttr(el, XmlStrings.AttrName);
            if (null == Name)
            {
                Name = NameFromVarName(varname);
            }
            return Name;
        }

        public delegate void ConfigPageEventHandler(object sender, ConfigPageEventArgs e);

        public class ConfigPageEventArgs : EventArgs
        {
            public readonly IConfigPageControl ConfigPageControl;
            public readonly object Extra;
            public ConfigPageEventArgs(IConfigPageControl configPageControl, object extra)
            {
                ConfigPageControl = configPageControl;
                Extra = extra;
            }
        }

        /// <summary>
        /// Raised once for each IConfigPageControl custom control, after it is registered and
        /// before LoadVisual. The layout element is passed as Extra, so handlers can read its
        /// attributes.
        /// </summary>
        public event ConfigPageEventHandler CustomConfigPageCreated;

        /// <summary>
        /// The type attribute names the class that Invoke.Constructor instantiates, and a null
        /// result raises ZaldetorException. After the control, y grows by its height plus the
        /// spacing, and child elements are laid out below it, indented by HorizSpace.
        /// </summary>
        protected virtual void CreateCustomControl(IDictionary htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
        {
            string ctype = GetAttr(el, "type");
            Control ctrl = (Control) Invoke.Constructor(ctype);
            if (null == ctrl)
            {
                throw new ZaldetorException(string.Format("Could not CreateCustomControl for {0}", ctype));
            }
            if (ctrl is IConfigPageControl)
            {
                IConfigPageControl hcpc = (IConfigPageControl) ctrl;
                ConfigPageControls.Add(hcpc);
                if (null != CustomConfigPageCreated)
                {
                    CustomConfigPageCreated(this, new ConfigPageEventArgs(hcpc, el));
                }
                hcpc.LoadVisual();
            }
            y += ctrl.Height + VerticalSpacing;
            cParent.Controls.Add(ctrl);
            CreateFormFromChildren(htViewPermissions, el, cParent, x + FormStuff.HorizSpace, ref y);
        }

        /// <summary>
        /// Serves heading elements and also unresolved var elements. For any element other than
        /// heading, the element name is appended, so an unresolved var labelled "Port" shows as
        /// "Port (var)".
        /// </summary>
        protected virtual void CreateFormHeading(IDictionary htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
        {
            string VarName = GetAttr(el, XmlStrings.AttrVarName);
            string Name = GetName(el, VarName);
            if (el.Name!="heading") Name+=" ("+el.Name+")";
            FormStuff.CreateHeading(cParent, Name, x, ref y);
            y += VerticalSpacing;
            CreateFormFromChildren(htViewPermissions, el, cParent, x + FormStuff.HorizSpace, ref y);
        }

        /// <summary>
        /// Children are laid out inside the box with their own counter starting at GroupBox.yStart,
        /// and the final counter becomes the box height. For example, if the children end at yz =
        /// 120, the box is 120 high and the parent's y grows by 120 plus GroupBox.HeightMin.
        /// </summary>
        protected virtual void CreateFormGroupBox(IDictionary htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
        {
            string Name = GetName(el, null);
            System.Windows.Forms.GroupBox gb = new GroupBox();
            gb.Text = Name;
            gb.FlatStyle = FlatStyle.System;
            gb.Location = new System.Drawing.Point(x, y);
            gb.Dock = DockStyle.Top;
            cParent.Controls.Add(gb);
            // Docking is applied from the back of the z-order forward, so bringing each new
            // top-docked box to the front places it below the boxes added before it.
            gb.BringToFront();
            int yz = FormStuff.GroupBox.yStart;
            CreateFormFromChildren(htViewPermissions, el, gb, FormStuff.GroupBox.xStart, ref yz);
            gb.Size = new Size(FormStuff.GroupBox.Width, yz);
            y += (yz + FormStuff.GroupBox.HeightMin);
        }

        /// <summary>
        /// Fills the parent with a scrolling Panel2 and builds the children from its top with zero
        /// vertical spacing, then restores the previous spacing. The parent's y is not advanced.
        /// </summary>
        protected virtual void CreateFormOptionsTree(IDictionary htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
        {
            Panel2 pOpts = new Panel2();
            pOpts.Dock = DockStyle.Fill;
            pOpts.AutoScroll = true;
            cParent.Controls.Add(pOpts);
            int yz = 0;
            int _VerticalSpacing = VerticalSpacing;
            VerticalSpacing = 0;
            CreateFormFromChildren(htViewPermissions, el, pOpts, 0, ref yz);
            VerticalSpacing = _VerticalSpacing;
        }

        /// <summary>
        /// Builds the newly selected page on its first selection; the first page was already built
        /// eagerly by CreateFormTabPage.
        /// </summary>
        private void TabPageChanged(object sender, EventArgs e)
        {
            TabControl tc = (TabControl) sender;
            if (tc.TabPages.Count > 0)
            {
                TabPage tp = tc.SelectedTab;
                TabPageDelayLoadArgs args = (TabPageDelayLoadArgs) TabPageDelayLoadArgsByTabPage[tp];
                if (!args.Loaded)
                {
                    args.Load();
                }
            }
        }

        protected virtual void CreateFormTabControl(IDictionary htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
        {
            TabControl tc = new TabControl();
            // The handler is attached before the pages are added, so any selection change while
            // they are added also goes through lazy loading.
            tc.SelectedIndexChanged += new EventHandler(this.TabPageChanged);
            tc.Dock = DockStyle.Fill;
            cParent.Controls.Add(tc);
            CreateFormFromChildren(htViewPermissions, el, tc, x, ref y);
        }

        /// <summary>
        /// Registers build arguments for every page but builds at once only the page that makes the
        /// parent's control count 1, that is the first page. Later pages wait for TabPageChanged,
        /// and each page's content starts at the form origin, not at x and y.
        /// </summary>
        protected virtual void CreateFormTabPage(IDictionary htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
        {
            string Name = GetName(el, null);
            TabPage tp = new TabPage2(Name);
            tp.AutoScroll = true;
            cParent.Controls.Add(tp);
            TabPageDelayLoadArgs tpdargs = new TabPageDelayLoadArgs(this, tp, htViewPermissions, el);
            TabPageDelayLoadArgsByTabPage[tp] = tpdargs;
            if (cParent.Controls.Count==1)
            {
                tpdargs.Load();
            }
        }

        /// <summary>
        /// Builds one editor control for a resolved variable. An unresolved varname falls back to a
        /// heading. A hidden value of "true" in any case produces nothing, not even children. An
        /// enabled value of "false" disables the control, and a variable that cannot be written is
        /// always disabled. For an enum type, the member names are passed as the list of choices.
        /// </summary>
        protected virtual void CreateFormVar(IDictionary htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
        {
            string VarName = GetAttr(el, XmlStrings.AttrVarName);
            string Tooltip = GetAttr(el, XmlStrings.AttrToolTip);
            string ViewPermission = GetAttr(el, XmlStrings.AttrViewPermission);
            string Name = GetName(el, VarName);
            VarInfo vi = (VarInfo) Stuff.DictionaryFind(VarInfoByVarName, VarName, null);
            Control ctrl = null;

            if (vi==null)
            {
                DebugMessages.WriteLine("Could not find variable {0}", VarName);
                CreateFormHeading(htViewPermissions, el, cParent, x, ref y);
                return ;
            }
            string sHidden = GetAttr(el, XmlStrings.AttrHidden);
            if ((null!=sHidden) && ("true" == sHidden.ToLower()))
            {
                return ;
            }
            bool Enabled = true;
            string sEnabled = GetAttr(el, XmlStrings.AttrEnabled);
            if ((null!=sEnabled) && ("false" == sEnabled.ToLower()))
            {
                Enabled=false;
            }
            object o = vi.Val;
            Type T = vi.VarType();
            ICollection Values = null;
            if (T.IsEnum)
            {
                ArrayList r = new ArrayList();
                foreach (object o2 in Enum.GetValues(T))
                {
                    r.Add(o2.ToString());
                }
                Values = r;
            }
            // vi.FullName is passed along because Submit finds each variable's control by a Name
            // equal to that full name.
            ctrl = FormStuff.CreateWhatever(cParent, vi.FullName, Name, T, Values, o, (!vi.CanWrite) ? false : Enabled, x, ref y);
            y += VerticalSpacing;
            cParent.Controls.Add(ctrl);
            if (DebugMode) DebugMessages.WriteLine("Created form control for variable {0}", vi.FullName);
			CreateFormFromChildren(htViewPermissions, el, cParent, x+FormStuff.HorizSpace, ref y);
        }

        /// <summary>
        /// An element with a viewpermission not among the caller's permissions is skipped together
        /// with its whole subtree; elements without one are always built. Names not in the switch
        /// produce nothing, so the layout root passed by the public overload must itself be one of
        /// these names.
        /// </summary>
        protected virtual void CreateForm(IDictionary htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
        {
            string ViewPermission = GetAttr(el, XmlStrings.AttrViewPermission);
            if ((null != ViewPermission) && (!htViewPermissions.Contains(ViewPermission))) return ;

            switch (el.Name)
            {
                case "var": CreateFormVar(htViewPermissions, el, cParent, x, ref y); break;
                case "tabcontrol": CreateFormTabControl(htViewPermissions, el, cParent, x, ref y); break;
                case "tabpage": CreateFormTabPage(htViewPermissions, el, cParent, x, ref y); break;
                case "groupbox": CreateFormGroupBox(htViewPermissions, el, cParent, x, ref y); break;
                case "heading": CreateFormHeading(htViewPermissions, el, cParent, x, ref y); break;
                case "customcontrol": CreateCustomControl(htViewPermissions, el, cParent, x, ref y); break;
                case "optionstree": CreateFormOptionsTree(htViewPermissions, el, cParent, x, ref y); break;
            }
        }

        /// <summary>
        /// ViewPermissions is a semicolon-separated list such as "admin;user", turned into a lookup
        /// dictionary. If the build fails, the error is published and the panel is returned with
        /// whatever was built before the failure.
        /// </summary>
        public Control CreateForm(string ViewPermissions, bool SaveOnSubmit)
        {
            this.SaveOnSubmit = SaveOnSubmit;
            IDictionary htViewPermissions = Stuff.DictionaryFromList(ViewPermissions.Split(new char[]{';'}, 1000));
            Panel Panel1 = null;
            // Drops the custom controls of any earlier form, so Submit and RejectChanges act only
            // on this form's controls.
            ConfigPageControls = new ArrayList();
            try
            {
                Panel1 = new Panel();
                int x = FormStuff.xStart, y = FormStuff.yStart;
                Panel1.AutoScroll = true;
                CreateForm(htViewPermissions, Document.DocumentElement, Panel1, x, ref y);
            }
            catch (Exception e2) {ExceptionManager.Publish(e2);}
            return Panel1;
        }

        /// <summary>
        /// Case-insensitive map from both the full and the simple assembly name to the Assembly.
        /// </summary>
        private IDictionary SearchableAssembliesByName = new HybridDictionary(true);

        /// <summary>
        /// Registers each assembly under its full name and its simple name. A null entry or an
        /// already registered name throws, and the names registered before the failure stay.
        /// </summary>
        public void AddAssembly(params Assembly[] searchableAssemblies)
        {
            foreach (Assembly x in searchableAssemblies)
            {
                if (null==x) throw new ArgumentNullException(@"searchableAssemblies[?]");
                string[] names = new string[2] {x.FullName, x.GetName().Name};
                foreach (string n in names)
                {
                    if (SearchableAssembliesByName.Contains(n))
                    {
                        throw new ArgumentException(string.Format(@"Duplicate assembly name {0}", n));
                    }
                    SearchableAssembliesByName[n] = x;
                }
            }
        }

        /// <summary>
        /// Tries three lookups in turn. If the left part is absent from the name-to-object map and
        /// an assembly name is given, the variable is resolved in that registered assembly. If not,
        /// or if that yields null, the member named by the right part is resolved on the mapped
        /// object. Finally it searches the first registered assembly whose name prefixes propname.
        /// For example, "MyLib.Options.Timeout" with no map entry and no assembly attribute is
        /// found through an assembly registered as "MyLib".
        /// </summary>
        private VarInfo VarInfoFromProperName(string propname, string assemblyname)
        {
            if (null==propname) return null;
            VarInfo ret = null;
            String left, right;
            Stuff.StringSides(propname, ".", true, out left, out right);
            object o = Stuff.DictionaryFind(htNameVariablePairs, left, null);
            if (null==o && null!=assemblyname)
            {
                Assembly a = (Assembly)SearchableAssembliesByName[assemblyname];
                ret = VarInfo.Create(propname, a);
            }
            if (null==ret)
            {
                ret = VarInfo.Create(propname, o, right);
            }
            if (null==ret)
            {
                foreach (string a in SearchableAssembliesByName.Keys)
                {
                    // The matching assembly is searched directly, so this loop is never entered
                    // again for the same name.
                    if (propname.StartsWith(a))
                    {
                        ret = VarInfo.Create(propname, (Assembly)SearchableAssembliesByName[a]);
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Gathers every descendant control into one dictionary keyed by Name, so Submit can reach
        /// controls nested in group boxes, tab pages and panels.
        /// </summary>
        protected IDictionary CollectControls(Control c, IDictionary ht)
        {
            if (null==ht) ht = new Hashtable();

            foreach (Control ctrl in c.Controls)
            {
                Stuff.HashTableAdd(ht, ctrl.Name, ctrl);
                CollectControls(ctrl, ht);
            }
            return ht;
        }

        /// <summary>
        /// Only the custom page controls are told to revert; plain variable controls are left as
        /// they are.
        /// </summary>
        public void RejectChanges()
        {
            foreach (IConfigPageControl cpc in this.ConfigPageControls)
            {
                cpc.RejectChanges();
            }
        }

		/// <summary>
		/// Custom page controls save themselves first, and then each resolved variable takes its
		/// control's value. A bool variable reads its CheckBox's Checked state, and any other type
		/// passes the control's Text to VarInfo.Val. A missing or disabled control leaves the value
		/// unchanged, which also holds for pages never opened. A failed assignment is published
		/// without stopping the rest.
		/// </summary>
		public bool Submit(Control cParent) {
            IDictionary htCtrlsByName = CollectControls(cParent, null);
            foreach (IConfigPageControl x in this.ConfigPageControls)
            {
                x.Save();
            }
            foreach (VarInfo v in VarInfoByVarName.Values)
            {
                Control c = (Control) Stuff.DictionaryFind(htCtrlsByName, v.FullName, null);
                if ((null!=c) && (c.Enabled)) 
                {
                    object o = null;
                    try
                    {
                        if (typeof(bool) == v.VarType())
                        {
                            o = ((CheckBox)c).Checked;
                        }
                        else
                        {
                            o = c.Text;
                        }
                        if (DebugMode)
                        {
                            DebugMessages.WriteLine("Submitting variable name:[{0}] newval:[{1}] oldval:[{2}]",
                                v.FullName, o, v.Val);
                        }
                        v.Val = o;
                        continue;
                    } 
                    catch (Exception e) {ExceptionManager.Publish(e); continue;}
                }
                // Reached only for a missing or disabled control, since both the success and the
                // failure paths continue the loop.
                if (DebugMode)
                {
                    DebugMessages.WriteLine("Could not find control for variable {0}", v.FullName);
                }
            }
            if (SaveOnSubmit) Save();
			return true;
		}

        /// <summary>
        /// Raised only after the whole settings document has been written.
        /// </summary>
        public event EventHandler Saved;

        public void Save()
        {
            Save((string)null);
        }

        /// <summary>
        /// A null name means FileName, and any existing file is overwritten.
        /// </summary>
        public void Save(string fileName)
        {
            if (null==fileName) fileName = FileName;
            using (Stream st = File.Create(fileName))
            {
                Save(st);
            }
        }

        /// <summary>
        /// Writes a settings element holding one var element per variable whose ShouldSave is true.
        /// An XmlElement value is embedded as raw XML. Any other value is written as text from
        /// ValAsString; for a crypto variable that text is first encrypted with Key and IV into a
        /// DataEnvelope and Base64-encoded. Closing the XmlTextWriter also closes the given stream.
        /// </summary>
        public void Save(Stream st)
        {
            if (null==st) throw new ArgumentNullException("st");
            try
            {
                XmlTextWriter xtw = new XmlTextWriter(st, Encoding.UTF8);
                xtw.Formatting = Formatting.Indented;
                xtw.WriteStartDocument();
                xtw.WriteStartElement("settings");
                foreach (VarInfo v in VarInfoByVarName.Values)
                {
                    if (!v.ShouldSave) continue;
                    try
                    {
                        xtw.WriteStartElement("var");
                        xtw.WriteAttributeString("varname", v.FullName);
                        XmlElement m = v.Val as XmlElement;
                        if (null==m)
                        {
                            string s = v.ValAsString();
                            if (v.Crypto)
                            {
                                byte[] b = DataEnvelope.Encrypt(CreateCryptoInfo(), new BufferOffset(Raw.String2Buf(s)), 8);
                                s = Base64.Encode(b);
                            }
                            xtw.WriteString(s);
                        }
                        else
                        {
                            xtw.WriteRaw(m.OuterXml);
                        }
                        xtw.WriteEndElement();
                    } catch (Exception e) {ExceptionManager.Publish(e);}
                }
                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Close();
                Stuff.InvokeEvent(Saved, this);
            } 
            catch (Exception e) {ExceptionManager.Publish(e);}
		}

		/// <summary>
		/// A null name means FileName; the file is opened read-only and closed after loading.
		/// </summary>
		public void Load(string fileName) {
            if (null==fileName) fileName = FileName;
            using (Stream st = File.OpenRead(fileName))
            {
                Load(st);
            }
		}

        public void LoadXml(string xml)
        {
            Load(new StringReader(xml));
        }

        public void Load(Stream st)
        {
            Load(new StreamReader(st));
        }

        /// <summary>
        /// The first load resolves the layout's variables through Init, and later loads reuse them.
        /// Each var in the settings document is matched by varname, and unknown names are skipped.
        /// XmlElement-typed variables get the parsed inner XML, and crypto values are
        /// Base64-decoded and decrypted unless empty. Byte arrays are decoded as Base16, and
        /// everything else is assigned as a string. A malformed document throws from doc.Load,
        /// while errors on single variables are published and skipped.
        /// </summary>
        private void Load(TextReader tr)
        {
            if (!InitCalled_p) Init();
            XmlDocument doc = new XmlDocument();
            doc.Load(tr);
            try
            {
                foreach (XmlNode n in doc.SelectNodes("//var"))
                {
                    try
                    {
                        string VarName = GetAttr(n, "varname");
                        VarInfo vi = (VarInfo) Stuff.DictionaryFind(VarInfoByVarName, VarName, null);
                        if (null==vi)
                        {
                            DebugMessages.WriteLine("Could not load variable {0} because of missing varinfo", VarName);
                            continue ;
                        }
                        if (typeof(XmlElement).IsAssignableFrom(vi.VarType()))
                        {
                            XmlElement m = Stuff.XmlString2XmlElement(n.InnerXml);
                            vi.Val = m;
                            continue ;
                        }
                        string VarVal = n.InnerText;
                        if (vi.Crypto && VarVal.Length > 0)
                        {
                            byte[] b;
                            b = Base64.Decode(VarVal);
                            b = DataEnvelope.Decrypt(CreateCryptoInfo(), b);
					        VarVal = Raw.Buf2String(b);
                        }

                        // Crypto values are masked as "***" in the trace.
                        if (DebugMode) DebugMessages.WriteLine("Loading variable {0}={1}", VarName, vi.Crypto ? "***" : VarVal);
                        if (null!=vi)
                        {
                            if (vi.VarType().FullName == "System.Byte[]")
                            {
                                vi.Val = (VarVal == null) ? null : Base16.Decode(VarVal);
                            }
                            else
                            {
                                vi.Val = VarVal;
                            }
                        }
                    }
                    catch (Exception e) {ExceptionManager.Publish(e);}
                }
            }
            catch (Exception e) {ExceptionManager.Publish(e);}
		}
	}
}
