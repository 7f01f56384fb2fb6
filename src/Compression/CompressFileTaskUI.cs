/*
 * Supplies the designer editor for the task. CompressFileTaskUI keeps the TaskHost passed to
 * Initialize, and GetView returns a new form for it. The form binds a property grid to a
 * CompressFileTaskDesignerProperties snapshot when it loads, and only the OK button saves that
 * snapshot back to the task.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.SqlServer.Dts.Design;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Design;
using System.Diagnostics;


namespace Evdelia.SqlServer.Dts.Tasks.Compression
{
	public class CompressFileTaskUIForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button _btnOK;
		private System.Windows.Forms.Button _btnCancel;
		private LinkLabel _linkEvdelia;
		private PropertyGrid _grid;
		private TaskHost _host;
		private IDtsConnectionService _connectionService;
		private CompressFileTaskDesignerProperties _properties;

		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this._btnOK = new System.Windows.Forms.Button();
			this._btnCancel = new System.Windows.Forms.Button();
			this._linkEvdelia = new System.Windows.Forms.LinkLabel();
			this._grid = new System.Windows.Forms.PropertyGrid();
			this.SuspendLayout();
			// 
			// _btnOK
			// 
			this._btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._btnOK.Location = new System.Drawing.Point(297, 340);
			this._btnOK.Name = "_btnOK";
			this._btnOK.Size = new System.Drawing.Size(75, 23);
			this._btnOK.TabIndex = 4;
			this._btnOK.Text = "OK";
			this._btnOK.UseVisualStyleBackColor = true;
			this._btnOK.Click += new System.EventHandler(this._btnOK_Click);
			// 
			// _btnCancel
			// 
			this._btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._btnCancel.Location = new System.Drawing.Point(378, 340);
			this._btnCancel.Name = "_btnCancel";
			this._btnCancel.Size = new System.Drawing.Size(75, 23);
			this._btnCancel.TabIndex = 5;
			this._btnCancel.Text = "Cancel";
			this._btnCancel.UseVisualStyleBackColor = true;
			this._btnCancel.Click += new System.EventHandler(this._btnCancel_Click);
			// 
			// _linkEvdelia
			// 
			this._linkEvdelia.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._linkEvdelia.AutoSize = true;
			this._linkEvdelia.Location = new System.Drawing.Point(12, 350);
			this._linkEvdelia.Name = "_linkEvdelia";
			this._linkEvdelia.Size = new System.Drawing.Size(118, 13);
			this._linkEvdelia.TabIndex = 7;
			this._linkEvdelia.TabStop = true;
			this._linkEvdelia.Text = "www.filetools.example";
			this._linkEvdelia.LinkClicked += new LinkLabelLinkClickedEventHandler(_linkEvdelia_LinkClicked);
			// 
			// _grid
			// 
			this._grid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this._grid.Location = new System.Drawing.Point(12, 12);
			this._grid.Name = "_grid";
			this._grid.Size = new System.Drawing.Size(441, 322);
			this._grid.TabIndex = 8;
			this._grid.ToolbarVisible = false;
			// 
			// CompressFileTaskUIForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(465, 372);
			this.ControlBox = false;
			this.Controls.Add(this._grid);
			this.Controls.Add(this._linkEvdelia);
			this.Controls.Add(this._btnCancel);
			this.Controls.Add(this._btnOK);
			this.Name = "CompressFileTaskUIForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Compress File";
			this.Load += new System.EventHandler(this.CompressFileTaskUIForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
		System.ComponentModel.IContainer components = null;

		public CompressFileTaskUIForm(TaskHost taskHost, IDtsConnectionService connectionService)
		{
			_connectionService = connectionService;
			_host = taskHost;
			InitializeComponent();
		}

		private void CompressFileTaskUIForm_Load(object sender, EventArgs e)
		{
			// The snapshot is taken on Load, so each time the form opens it starts from the task's
			// current values.
			_properties = new CompressFileTaskDesignerProperties(_host);
			_grid.SelectedObject = _properties;
		}

		private void _btnOK_Click(object sender, EventArgs e)
		{
			// Save runs before DialogResult is set, so the new values are already on the task when
			// the dialog closes.
			_properties.Save();
			this.DialogResult = DialogResult.OK;

		}

		private void _btnCancel_Click(object sender, EventArgs e)
		{
			// Closes without calling Save, which discards any edits made in the grid.
			this.DialogResult = DialogResult.Cancel;
		}

	
		/// <summary>
		/// Opens the task's website
		/// </summary>
		private void _linkEvdelia_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("http://www.filetools.example/");
		}

	}
}

namespace Evdelia.SqlServer.Dts.Tasks.Compression
{
	public class CompressFileTaskUI : IDtsTaskUI
	{
		private TaskHost _host;
		private IDtsConnectionService _connectionService;

		#region IDtsTaskUI Members

		public ContainerControl GetView()
		{
			return new CompressFileTaskUIForm(_host, _connectionService);
		}

		public void Initialize(TaskHost taskHost, System.IServiceProvider serviceProvider)
		{
			_host = taskHost;
			
			// The as cast leaves the field null if the provider offers no connection service.
			_connectionService = serviceProvider.GetService(typeof(IDtsConnectionService)) as IDtsConnectionService;
		}

		public void Delete(System.Windows.Forms.IWin32Window parentWindow)
		{
			
		}

		public void New(System.Windows.Forms.IWin32Window parentWindow)
		{
			
		}

		#endregion IDtsTaskUI Members


	}
}
