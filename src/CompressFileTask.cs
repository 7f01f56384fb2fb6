/*
 * Implements an Integration Services control-flow task that compresses or decompresses one file
 * with gzip or deflate. Validate checks the source and target settings. Execute first resolves
 * each setting, reading a package variable when the matching Is...Variable flag is set. It then
 * expands the %SOURCEPATH% and %SOURCEFILE% placeholders in the target and streams the data
 * through CompressFile or DecompressFile. Progress and errors go to the host's component events,
 * and the source file can be deleted once the output has been written.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;
using System.IO.Compression;

using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Design;

namespace Evdelia.SqlServer.Dts.Tasks
{
    /// <summary>
    /// GZip is the first member and so has value 0, which means an unset _compressionType field
    /// selects gzip.
    /// </summary>
    public enum CompressionType
    {
        GZip,
        Deflate
    }

    /// <summary>
    /// UITypeName names the CompressFileTaskUI class declared in the Compression namespace, which
    /// the designer loads to edit this task's properties.
    /// </summary>
    [DtsTask(DisplayName = "Compress File Task (v1.1)",
        Description = "Compresses a file using either gzip or deflate compression",
        TaskContact = "http://www.filetools.example/",
        IconResource = "Evdelia.SqlServer.Dts.Tasks.Compression.CompressFileTask.ico",
        UITypeName = "Evdelia.SqlServer.Dts.Tasks.Compression.CompressFileTaskUI, Evdelia.SqlServer.Dts.Tasks.Compression,  Version=1.1.0.0, Culture=neutral, PublicKeyToken=639a9c175299aeea")]
    public class CompressFileTask : Task
    {
        private const string CLASS_NAME = "CompressFileTask";
        /// <summary>
        /// Placeholder tokens that Execute replaces in the target path with the source file's
        /// directory and file name.
        /// </summary>
        private const string SOURCE_PATH = "%SOURCEPATH%";
        private const string SOURCE_FILE = "%SOURCEFILE%";

        /// <summary>
        /// Passed by reference to each information event; once the host sets it to false,
        /// FireInformation sends no further messages from this task instance.
        /// </summary>
        private bool _continueFiring = true;

        /// <summary>
        /// The default target sits beside the source with .gz appended, e.g. C:\data\log.txt
        /// becomes C:\data\log.txt.gz. The .gz suffix stays for deflate or decompression unless the
        /// user changes the target.
        /// </summary>
        private string _targetFile = Path.Combine(SOURCE_PATH, SOURCE_FILE + ".gz");
        private string _sourceFile = string.Empty;
        private CompressionType _compressionType;
        /// <summary>
        /// Defaults to compressing; Execute calls DecompressFile for any other mode.
        /// </summary>
        private CompressionMode _compressionMode = CompressionMode.Compress;
        
        /// <summary>
        /// When true, the output is opened with FileMode.Create, which truncates an existing file.
        /// When false, FileMode.CreateNew makes an existing target throw, and Execute reports that
        /// as a failure.
        /// </summary>
        private bool _overwriteExisting = true;
        private bool _deleteSourceFile;
        /// <summary>
        /// Only gates the existence check in Validate; Execute checks the source file regardless of
        /// this flag.
        /// </summary>
        private bool _validateFileExists;
        /// <summary>
        /// Buffer size handed to CopyStreamInChunks for both compression and decompression.
        /// </summary>
        private int _maximumBytesPerRead = 16384; // 16KB

        /// <summary>
        /// When set, SourceFile holds a variable name rather than a path; _isTargetFileVariable
        /// does the same for TargetFile.
        /// </summary>
        private bool _isSourceFileVariable;
        private bool _isTargetFileVariable;

        #region Properties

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

        #endregion Properties

        /// <summary>
        /// Returns SourceFile as a path or, when it names a variable, that variable's current value
        /// converted with ToString. The variable is locked for read and unlocked in the finally
        /// block, so the lock is released even if reading the value throws.
        /// </summary>
        private string RenderSourceFile(VariableDispenser variableDispenser)
        {
            string sourceFile = _sourceFile;

            if (_isSourceFileVariable)
            {
                Variables vars = null;

                variableDispenser.LockOneForRead(_sourceFile, ref vars);

                try
                {
                    sourceFile = vars[0].Value.ToString();
                }
                finally
                {
                    vars.Unlock();
                }
            }

            return sourceFile;
        }

        /// <summary>
        /// Same resolution as RenderSourceFile, applied to TargetFile; placeholder expansion
        /// happens later in Execute, not here.
        /// </summary>
        private string RenderTargetFile(VariableDispenser variableDispenser)
        {
            string targetFile = _targetFile;

            if (_isTargetFileVariable)
            {
                Variables vars = null;

                variableDispenser.LockOneForRead(_targetFile, ref vars);

                try
                {
                    targetFile = vars[0].Value.ToString();
                }
                finally
                {
                    vars.Unlock();
                }
            }

            return targetFile;
        }

        /// <summary>
        /// Validates that the settings on the task are valid
        /// </summary>
        public override DTSExecResult Validate(Connections connections, VariableDispenser variableDispenser, IDTSComponentEvents componentEvents, IDTSLogging log)
        {
            try
            {
                // Checks run in order, and the first failure fires one error and returns; a
                // variable's existence is checked before the empty-name check.
                if (_isSourceFileVariable && !variableDispenser.Contains(_sourceFile))
                {
                    componentEvents.FireError(0,
                        "CompressFileTask-Validate",
                        string.Format("With IsSourceFileAVariable set to true, you must specify a valid variable. '{0}' is not a valid variable", _sourceFile),
                        "", -1);

                    return DTSExecResult.Failure;
                }

                if (string.IsNullOrEmpty(_sourceFile))
                {
                    componentEvents.FireError(0,
                        "CompressFileTask-Validate",
                        "You must specify a source file",
                        "", -1);

                    return DTSExecResult.Failure;
                }

                if (_isTargetFileVariable && !variableDispenser.Contains(_targetFile))
                {
                    componentEvents.FireError(0,
                        "CompressFileTask-Validate",
                        string.Format("With IsTargetFileAVariable set to true, you must specify a valid variable. '{0}' is not a valid variable", _targetFile),
                        "", -1);

                    return DTSExecResult.Failure;
                }

                if (string.IsNullOrEmpty(_targetFile))
                {
                    componentEvents.FireError(0,
                        "CompressFileTask-Validate",
                        "You must specify a target file",
                        "", -1);

                    return DTSExecResult.Failure;
                }

                // The source is rendered first, so a variable-backed path is checked against the
                // variable's value rather than its name.
                if (_validateFileExists && !File.Exists(RenderSourceFile(variableDispenser)))
                {
                    componentEvents.FireError(0,
                        "CompressFileTask-Validate",
                        string.Format("The specified file '{0}' {1}", RenderSourceFile(variableDispenser), "does not exist . You can prevent this failure at design-time by setting ValidateFileExists to false."),
                        "", -1);

                    return DTSExecResult.Failure;
                }

                return DTSExecResult.Success;
            }
            catch (Exception ex)
            {
                // Any exception during validation, e.g. from reading a variable, is reported as an
                // error event and turned into Failure instead of propagating.
                componentEvents.FireError(0, "CompressFileTask-Validate",
                                          "Validation Failed: " + ex.ToString(), "", -1);

                return DTSExecResult.Failure;
            }
        }

        /// <summary>
        /// Invokes the compression/deccompression given the options selected on the task
        /// </summary>
        public override DTSExecResult Execute(Connections connections, VariableDispenser variableDispenser, IDTSComponentEvents componentEvents, IDTSLogging log, object transaction)
        {
            try
            {
                FileInfo sourceFileInfo = new FileInfo(RenderSourceFile(variableDispenser));
                // Expands the placeholders after the variable is resolved. For example, target
                // %SOURCEPATH%\%SOURCEFILE%.gz with source C:\data\log.txt yields
                // C:\data\log.txt.gz.
                string destinationFile = RenderTargetFile(variableDispenser)
                    .Replace(SOURCE_FILE, sourceFileInfo.Name)
                    .Replace(SOURCE_PATH, sourceFileInfo.DirectoryName);

                // The source must exist at run time even when ValidateFileExists is false.
                if (!sourceFileInfo.Exists)
                {
                    componentEvents.FireError(0, "CompressFileTask-Execute", string.Format("The specified file '{0}' {1}", _sourceFile, "does not exist . You can prevent this failure by setting ValidateFileExists to false."), "", -1);
                    return DTSExecResult.Failure;
                }

                FileMode mode = _overwriteExisting ? FileMode.Create : FileMode.CreateNew;

                // The mode's name is used as a verb stem, producing text such as "Compressing file
                // ..." or "Decompressing file ...".
                FireInformation(componentEvents, "CompressFileTask-Execute", string.Format("{0}ing file '{1}'", _compressionMode, sourceFileInfo.FullName));

                if (_compressionMode == CompressionMode.Compress)
                    CompressFile(_compressionType, sourceFileInfo.FullName, destinationFile, mode);
                else
                    DecompressFile(_compressionType, sourceFileInfo.FullName, destinationFile, mode);

                FireInformation(componentEvents, "CompressFileTask-Execute", string.Format("'{0}' created.", destinationFile));

                // Deletion happens only after CompressFile or DecompressFile has returned. If
                // either throws, the catch below returns Failure and the source file is kept.
                if (_deleteSourceFile)
                {
                    FireInformation(componentEvents, "CompressFileTask-Execute", string.Format("Deleting '{0}'.", sourceFileInfo.FullName));
                    sourceFileInfo.Delete();
                }

                return DTSExecResult.Success;
            }
            catch (Exception ex)
            {
                //log an exception
                componentEvents.FireError(0, "CustomLoggingTask-Execute",
                                          "Task Errored: " + ex.ToString(), "", -1);
                return DTSExecResult.Failure;
            }
        }

        /// <summary>
        /// Forwards an information event only while _continueFiring is still true.
        /// </summary>
        private void FireInformation(IDTSComponentEvents componentEvents, string methodName, string description)
        {
            if (_continueFiring)
            {
                componentEvents.FireInformation(0, methodName, description, "", 0, ref _continueFiring);
            }
        }

        /// <summary>
        /// Compresses a specified file
        /// </summary>
        /// <param name="compressionType">The type of compression to be performed</param>
        /// <param name="sourceFile">The file to be compressed</param>
        /// <param name="targetFile">The compressed file</param>
        public void CompressFile(CompressionType compressionType, string sourceFile, string targetFile, FileMode fileMode)
        {
            // Using blocks dispose in reverse order, so the compression stream closes first and
            // writes its final compressed data into the destination before the file stream closes.
            // The source is opened with FileShare.ReadWrite so it can be read while others hold it
            // open, and the target is opened with FileShare.None.
            using (FileStream sourceFileStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream destinationFileStream = new FileStream(targetFile, fileMode, FileAccess.Write, FileShare.None))
            using (Stream compressionStream = CompressorFactory(compressionType, CompressionMode.Compress, destinationFileStream))
            {
                CopyStreamInChunks(sourceFileStream, compressionStream, _maximumBytesPerRead);
            }
        }

        /// <summary>
        /// Decompresses a file
        /// </summary>
        /// <param name="compressionType">The type of compression that was used</param>
        /// <param name="sourceFile">The file to be decompressed</param>
        /// <param name="targetFile">The decompressed file</param>
        public void DecompressFile(CompressionType compressionType, string sourceFile, string targetFile, FileMode fileMode)
        {
            // Here the decompressor wraps the source file stream and is read from, while the plain
            // bytes are written to the target file.
            using (FileStream sourceFileStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream targetFileStream = new FileStream(targetFile, fileMode, FileAccess.Write, FileShare.None))
            using (Stream decompressionStream = CompressorFactory(compressionType, CompressionMode.Decompress, sourceFileStream))
            {
                CopyStreamInChunks(decompressionStream, targetFileStream, _maximumBytesPerRead);
            }
        }

        /// <summary>
        /// Copies one stream to another stream in chunks
        /// </summary>
        /// <param name="readStream">The source stream</param>
        /// <param name="writeStream">The target stream</param>
        /// <param name="chunkSize">The chunk size (in bytes)</param>
        private void CopyStreamInChunks(System.IO.Stream readStream, System.IO.Stream writeStream, int chunkSize)
        {
            int readBytes;
            byte[] data = new byte[chunkSize];
            
            // Read may return fewer bytes than requested, so only readBytes are written each pass.
            // A return of 0 marks the end of the stream, so an empty input writes nothing through
            // this loop.
            while ((readBytes = readStream.Read(data, 0, data.Length)) > 0)
            {
                writeStream.Write(data, 0, readBytes);
            }
        }

        /// <summary>
        /// Returns a compressed/decompressed stream given the compression settings
        /// </summary>
        /// <param name="compressionType"></param>
        /// <param name="mode"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public System.IO.Stream CompressorFactory(CompressionType compressionType, CompressionMode mode, Stream stream)
        {
            // Deflate selects DeflateStream; every other value, including GZip and any undefined
            // enum value, falls through to GZipStream. The returned stream wraps the given stream,
            // which is written to in compress mode and read from in decompress mode.
            switch (compressionType)
            {
                case CompressionType.Deflate:
                    return new DeflateStream(stream, mode);
                default:
                    return new GZipStream(stream, mode);
            }
        }
    }
}
