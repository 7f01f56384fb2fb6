/*
 * Runs CompressFileTask through Validate and Execute on real files and checks the files it leaves
 * and the events it raises. xUnit builds a new instance for each test, so the constructor writes
 * a.csv into a fresh temporary folder and adds two variables, and Dispose deletes the folder.
 * Every test shares one VariableDispenser and one EventRecorder, so its assertions on events cover
 * all the calls it makes. Gunzip and ReadAll decompress an output so it can be compared byte for
 * byte with Content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Dts.Runtime;
using Xunit;

namespace Evdelia.SqlServer.Dts.Tasks.Tests
{
    /// <summary>
    /// The host's side of the task's events: records them, and clears fireAgain once
    /// InformationWanted information events have come.
    /// </summary>
    internal class EventRecorder : IDTSComponentEvents
    {
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Information = new List<string>();
        /// <summary>
        /// The default of int.MaxValue keeps fireAgain true, so every information event is
        /// recorded.
        /// </summary>
        public int InformationWanted = int.MaxValue;

        public void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext)
        {
            Errors.Add(description);
        }

        public void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool fireAgain)
        {
            Information.Add(description);
            // With InformationWanted = 1, the first event makes Count 1, and 1 < 1 is false, so
            // fireAgain is cleared from then on.
            fireAgain = Information.Count < InformationWanted;
        }
    }

    /// <summary>
    /// Runs the task as the runtime does, on real files in a folder of its own.
    /// </summary>
    public class CompressFileTaskTests : IDisposable
    {
        // Larger than the task's 16 KB buffer, so the copy takes several reads.
        private static readonly byte[] Content = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 3000).Select(i => i + ",name,12.50\n")));

        /// <summary>
        /// A random name under the temporary path keeps each test's files apart from every other
        /// test's.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _source;
        private readonly VariableDispenser _variables = new VariableDispenser();
        private readonly EventRecorder _events = new EventRecorder();

        public CompressFileTaskTests()
        {
            Directory.CreateDirectory(_folder);
            _source = Path.Combine(_folder, "a.csv");
            File.WriteAllBytes(_source, Content);
            _variables.Add("User::Source", _source);
            // User::Missing names a file that is never created, for the checks that need a missing
            // source.
            _variables.Add("User::Missing", Path.Combine(_folder, "missing.csv"));
        }

        public void Dispose()
        {
            // The recursive delete also removes every output that a test wrote into the folder.
            Directory.Delete(_folder, true);
        }

        private DTSExecResult Validate(CompressFileTask task)
        {
            return task.Validate(new Connections(), _variables, _events, null);
        }

        private DTSExecResult Execute(CompressFileTask task)
        {
            return task.Execute(new Connections(), _variables, _events, null, null);
        }

        /// <summary>
        /// Takes ownership of the stream and disposes it, so callers can pass a new stream inline.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            using (stream)
            using (var output = new MemoryStream())
            {
                stream.CopyTo(output);
                return output.ToArray();
            }
        }

        private static byte[] Gunzip(string path)
        {
            // Disposing the GZipStream also closes the file stream it wraps, because it is not
            // told to leave that stream open.
            return ReadAll(new GZipStream(File.OpenRead(path), CompressionMode.Decompress));
        }

        [Fact]
        public void Compress_WritesGzipBesideTheSource_AndReportsIt()
        {
            // Without a TargetFile or CompressionType, the test expects the target to be the
            // source path plus ".gz" in gzip format, the source to be kept, and exactly two
            // information events in this order.
            var task = new CompressFileTask { SourceFile = _source };

            Assert.Equal(DTSExecResult.Success, Execute(task));

            Assert.Equal(Content, Gunzip(_source + ".gz"));
            Assert.True(File.Exists(_source));
            Assert.Empty(_events.Errors);
            Assert.Equal(new[] { "Compressing file '" + _source + "'", "'" + _source + ".gz' created." }, _events.Information);
        }

        [Theory]
        [InlineData(CompressionType.GZip)]
        [InlineData(CompressionType.Deflate)]
        public void Decompress_RestoresWhatTheTaskCompressed_InTheFormatOfItsType(CompressionType type)
        {
            // The ".z" name does not show the format, so the test picks the decompressor from the
            // type alone.
            string compressed = Path.Combine(_folder, "a.z");
            string restored = Path.Combine(_folder, "b.csv");
            var task = new CompressFileTask { SourceFile = _source, TargetFile = compressed, CompressionType = type };
            Assert.Equal(DTSExecResult.Success, Execute(task));

            Stream inflater = type == CompressionType.Deflate
                ? (Stream)new DeflateStream(File.OpenRead(compressed), CompressionMode.Decompress)
                : new GZipStream(File.OpenRead(compressed), CompressionMode.Decompress);
            Assert.Equal(Content, ReadAll(inflater));

            // The same task runs backwards with its CompressionType unchanged, so decompression
            // has to read the format it wrote.
            task.SourceFile = compressed;
            task.TargetFile = restored;
            task.CompressionMode = CompressionMode.Decompress;
            Assert.Equal(DTSExecResult.Success, Execute(task));
            Assert.Equal(Content, File.ReadAllBytes(restored));
            Assert.Empty(_events.Errors);
        }

        [Fact]
        public void InformationEvents_StopOnceTheHostClearsFireAgain()
        {
            // Two Execute calls on the same task still give one event, so the cleared fireAgain
            // has to hold from one run to the next.
            _events.InformationWanted = 1;
            var task = new CompressFileTask { SourceFile = _source };

            Assert.Equal(DTSExecResult.Success, Execute(task));
            Assert.Equal(DTSExecResult.Success, Execute(task));

            Assert.Single(_events.Information);
        }

        [Fact]
        public void DeleteSourceFile_RemovesTheSource_AfterReplacingTheTarget()
        {
            string target = _source + ".gz";
            // An old target twice as long as the new output checks that the task replaces the
            // target instead of writing over only its start.
            File.WriteAllBytes(target, new byte[Content.Length * 2]);
            var task = new CompressFileTask { SourceFile = _source, DeleteSourceFile = true };

            Assert.Equal(DTSExecResult.Success, Execute(task));

            Assert.False(File.Exists(_source));
            Assert.Equal(Content, Gunzip(target));
        }

        [Fact]
        public void OverwriteExistingFalse_RefusesAnExistingTarget_AndKeepsTheSource()
        {
            string target = _source + ".gz";
            File.WriteAllText(target, "old");
            // DeleteSourceFile is set, so the kept source shows the delete does not happen when
            // the write is refused.
            var task = new CompressFileTask { SourceFile = _source, OverwriteExisting = false, DeleteSourceFile = true };

            Assert.Equal(DTSExecResult.Failure, Execute(task));

            Assert.Single(_events.Errors);
            Assert.Equal("old", File.ReadAllText(target));
            Assert.True(File.Exists(_source));
        }

        [Fact]
        public void MissingSource_FailsAtRunTime_WithoutATarget()
        {
            string missing = Path.Combine(_folder, "missing.csv");
            var task = new CompressFileTask { SourceFile = missing };

            Assert.Equal(DTSExecResult.Failure, Execute(task));

            Assert.Contains(missing, Assert.Single(_events.Errors));
            // No partial target may be left behind when the source cannot be opened.
            Assert.False(File.Exists(missing + ".gz"));
        }

        [Fact]
        public void PathsFromVariables_AreTheVariablesValues_WithTokensReplacedInTheTarget()
        {
            _variables.Add("User::Target", Path.Combine("%SOURCEPATH%", "copy of %SOURCEFILE%.gz"));
            var task = new CompressFileTask
            {
                IsSourceFileVariable = true,
                SourceFile = "User::Source",
                IsTargetFileVariable = true,
                TargetFile = "User::Target",
                ValidateFileExists = true
            };

            Assert.Equal(DTSExecResult.Success, Validate(task));
            Assert.Equal(DTSExecResult.Success, Execute(task));
            Assert.Equal(Content, Gunzip(Path.Combine(_folder, "copy of a.csv.gz")));

            // The task releases its read locks, so a later task can lock the variables for writing.
            Variables locked = null;
            // LockOneForWrite throws while any read lock remains, so this call fails the test if
            // Validate or Execute left a lock. Unlock brings the count back to zero.
            _variables.LockOneForWrite("User::Source", ref locked);
            locked.Unlock();
            _variables.LockOneForWrite("User::Target", ref locked);
            locked.Unlock();

            // A variable that the package lacks at run time fails the task instead of escaping.
            task.SourceFile = "User::Unknown";
            // User::Unknown was never added, so the dispenser's lookup throws
            // KeyNotFoundException. The task has to turn that into Failure and an error event.
            Assert.Equal(DTSExecResult.Failure, Execute(task));
            // The Validate and Execute calls before this one raised no errors, so this single
            // error comes from the unknown variable.
            Assert.Single(_events.Errors);
        }

        [Fact]
        public void Validate_AcceptsGoodSettings_AndChecksTheSourceOnlyWhenAsked()
        {
            var task = new CompressFileTask { SourceFile = _source, ValidateFileExists = true };
            Assert.Equal(DTSExecResult.Success, Validate(task));

            // The file is missing, but ValidateFileExists is off, so the test expects Validate not
            // to look for the file.
            task.SourceFile = Path.Combine(_folder, "missing.csv");
            task.ValidateFileExists = false;
            Assert.Equal(DTSExecResult.Success, Validate(task));
            Assert.Empty(_events.Errors);
        }

        [Theory]
        [InlineData("", "t.gz", false, false, false, "You must specify a source file")]
        [InlineData("{source}", "", false, false, false, "You must specify a target file")]
        [InlineData("User::Unknown", "t.gz", true, false, false, "'User::Unknown' is not a valid variable")]
        [InlineData("{source}", "User::Unknown", false, true, false, "'User::Unknown' is not a valid variable")]
        [InlineData("{folder}/missing.csv", "t.gz", false, false, true, "does not exist")]
        [InlineData("User::Missing", "t.gz", true, false, true, "missing.csv' does not exist")]
        public void Validate_RefusesBadSettings_WithAnError(string sourceFile, string targetFile, bool isSourceFileVariable, bool isTargetFileVariable, bool validateFileExists, string error)
        {
            // InlineData needs constants, so {source} and {folder} are placeholders for paths that
            // exist only at run time.
            var task = new CompressFileTask
            {
                SourceFile = sourceFile.Replace("{source}", _source).Replace("{folder}", _folder),
                TargetFile = targetFile,
                IsSourceFileVariable = isSourceFileVariable,
                IsTargetFileVariable = isTargetFileVariable,
                ValidateFileExists = validateFileExists
            };

            Assert.Equal(DTSExecResult.Failure, Validate(task));

            // Exactly one error is expected for each row. The User::Missing row expects the
            // message to name the variable's value, the missing path, and not the variable's name.
            Assert.Contains(error, Assert.Single(_events.Errors));
        }
    }
}
