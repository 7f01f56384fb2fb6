/*
 * Holds an editable copy of the task's settings for the designer's property grid. The constructor
 * reads each value from the TaskHost by property name, edits change only this copy, and Save
 * writes all nine values back. Nothing reaches the task until Save is called, and the property
 * names used as keys must match the task's public property names exactly.
 */
using Microsoft.SqlServer.Dts.Runtime;
using System.ComponentModel;
using System.IO.Compression;

namespace Evdelia.SqlServer.Dts.Tasks.Compression
{
	/// <summary>
	/// Encapsulates the properties on the task that can be edited through the designer UI
	/// </summary>
	internal class CompressFileTaskDesignerProperties
	{
		/// <summary>
		/// The host whose Properties collection is both the source of the snapshot and the target
		/// of Save.
		/// </summary>
		private TaskHost _taskHost;

		private string _targetFile;
		private string _sourceFile;
		private CompressionType _compressionType;
		private CompressionMode _compressionMode;

		private bool _overwriteExisting;
		private bool _deleteSourceFile;
		private bool _validateFileExists;

		private bool _isSourceFileVariable;
		private bool _isTargetFileVariable;

		internal CompressFileTaskDesignerProperties(TaskHost taskHost)
		{
			_taskHost = taskHost;
			// The two path settings are read with ToString, so a null value in either would throw
			// here. The remaining settings are unboxed with casts that require the stored types to
			// match exactly.
			_targetFile = _taskHost.Properties["TargetFile"].GetValue(_taskHost).ToString();
			_sourceFile = _taskHost.Properties["SourceFile"].GetValue(_taskHost).ToString();
			_compressionType = (CompressionType) _taskHost.Properties["CompressionType"].GetValue(_taskHost);
			_compressionMode = (CompressionMode)_taskHost.Properties["CompressionMode"].GetValue(_taskHost);
			_overwriteExisting = (bool) _taskHost.Properties["OverwriteExisting"].GetValue(_taskHost);
			_deleteSourceFile = (bool) _taskHost.Properties["DeleteSourceFile"].GetValue(_taskHost);
			_validateFileExists = (bool) _taskHost.Properties["ValidateFileExists"].GetValue(_taskHost);
			_isSourceFileVariable = (bool) _taskHost.Properties["IsSourceFileVariable"].GetValue(_taskHost);
			_isTargetFileVariable = (bool) _taskHost.Properties["IsTargetFileVariable"].GetValue(_taskHost);
		}

		/// <summary>
		/// Writes every field back, including ones the user did not change, so each Save reapplies
		/// the whole snapshot taken at construction with any edits on top.
		/// </summary>
		public void Save()
		{
			_taskHost.Properties["TargetFile"].SetValue(_taskHost, _targetFile);
			_taskHost.Properties["SourceFile"].SetValue(_taskHost, _sourceFile);
			_taskHost.Properties["CompressionType"].SetValue(_taskHost, _compressionType);
			_taskHost.Properties["CompressionMode"].SetValue(_taskHost, _compressionMode);
			_taskHost.Properties["OverwriteExisting"].SetValue(_taskHost, _overwriteExisting);
			_taskHost.Properties["DeleteSourceFile"].SetValue(_taskHost, _deleteSourceFile);
			_taskHost.Properties["ValidateFileExists"].SetValue(_taskHost, _validateFileExists);
			_taskHost.Properties["IsSourceFileVariable"].SetValue(_taskHost, _isSourceFileVariable);
			_taskHost.Properties["IsTargetFileVariable"].SetValue(_taskHost, _isTargetFileVariable);
		}

		/// <summary>
		/// These attributes repeat the task's own, so the property grid shows the same descriptions
		/// and categories the task declares.
		/// </summary>
		[Description("Specifies whether the TargetFile property is actually the name of a variable, whose value should be used as the target file")]
		[Category("Target File")]
		public bool IsTargetFileVariable
		{
			get { return _isTargetFileVariable; }
			set { _isTargetFileVariable = value; }
		}

		[Description("Specifies whether the SourceFile property is actually the name of a variable, whose value should be used as the target file")]
		[Category("Source File")]
		public bool IsSourceFileVariable
		{
			get { return _isSourceFileVariable; }
			set { _isSourceFileVariable = value; }
		}

		[Description("The full path of the file to be compressed")]
		[Category("Source File")]
		public string SourceFile
		{
			get { return _sourceFile; }
			set { _sourceFile = value; }
		}

		[Description("The full path to which the compressed file should be written. %SOURCEPATH% and %SOURCEFILE% wildcards can be used"
		+ " and indicate the path and file of the source file respectively")]
		[Category("Target File")]
		public string TargetFile
		{
			get { return _targetFile; }
			set { _targetFile = value; }
		}

		/// <summary>
		/// Enum-typed properties such as this one and CompressionMode appear in the property grid
		/// as drop-down lists of their members.
		/// </summary>
		[Description("The type of compression to be used")]
		[Category("Compression Settings")]
		public CompressionType CompressionType
		{
			get { return _compressionType; }
			set { _compressionType = value; }
		}

		[Description("Whether to compress or decompress the file")]
		[Category("Compression Settings")]
		public CompressionMode CompressionMode
		{
			get { return _compressionMode; }
			set { _compressionMode = value; }
		}

		[Description("Whether an existing file at the target location should be overwritten without any error")]
		[Category("File Operations")]
		public bool OverwriteExisting
		{
			get { return _overwriteExisting; }
			set { _overwriteExisting = value; }
		}

		[Description("Indicates whether the source file should be deleted after the compression operation has completed")]
		[Category("File Operations")]
		public bool DeleteSourceFile
		{
			get { return _deleteSourceFile; }
			set { _deleteSourceFile = value; }
		}

		[Description("Indicates that the presence of the source file should be checked at design-time")]
		[Category("File Operations")]
		public bool ValidateFileExists
		{
			get { return _validateFileExists; }
			set { _validateFileExists = value; }
		}
	}
}
