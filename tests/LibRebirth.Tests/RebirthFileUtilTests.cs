/*
 * Tests RebirthFileUtil against small game folders built on disk in a fresh temp directory. The
 * constructor creates the folder with an empty XRebirth.exe, AddCat writes matching .cat/.dat
 * pairs, and Dispose deletes everything. The tests check, in order of use, that SetRootDir accepts
 * or rejects a folder, that GetCatFiles lists cats, and that GetFilesInCat parses entries, before
 * ExportAsset and ExtractAll copy bytes out of the .dat files. Failures are asserted as plain
 * Exception, with exact messages where they matter.
 */
using System;
using System.IO;
using System.Linq;
using LibRebirth;
using Xunit;

namespace LibRebirth.Tests
{
    /// <summary>
    /// Each test gets its own game folder in the temp directory: an XRebirth.exe and the .cat/.dat
    /// pairs it adds. The folder is deleted afterwards.
    /// </summary>
    public class RebirthFileUtilTests : IDisposable
    {
        /// <summary>
        /// A random name keeps each test's folder separate from every other test's.
        /// </summary>
        private readonly string _Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// xUnit builds a new instance for each test, so no root set by one test carries into the
        /// next.
        /// </summary>
        private readonly RebirthFileUtil _Util = new RebirthFileUtil();
        /// <summary>
        /// Completes a cat line with size 1, a timestamp and a hash, giving four parts in all.
        /// </summary>
        private const string EntryTail = " 1 1386000000 md5\n";

        public RebirthFileUtilTests()
        {
            Directory.CreateDirectory(_Root);
            // Only the file's presence matters; the test at 89 shows a folder without it is
            // rejected.
            File.WriteAllText(Path.Combine(_Root, "XRebirth.exe"), "");
        }

        public void Dispose()
        {
            // Recursive, so the cats, dats and every extracted file go with the folder.
            Directory.Delete(_Root, true);
        }

        /// <summary>
        /// Writes name.cat with a line "path size timestamp md5" per asset, and name.dat with the
        /// assets' bytes back to back in cat order.
        /// </summary>
        private string AddCat(string name, params (string Path, string Text)[] assets)
        {
            string cat = Path.Combine(_Root, name + ".cat");
            // The size is the character count, which equals the byte count only because the test
            // texts are ASCII and WriteAllText writes UTF-8 without a BOM.
            File.WriteAllLines(cat, assets.Select(a => a.Path + " " + a.Text.Length + " 1386000000 md5"));
            File.WriteAllText(Path.Combine(_Root, name + ".dat"), String.Concat(assets.Select(a => a.Text)));
            return cat;
        }

        private string Out(string relativePath)
        {
            // Keeping output under the root lets Dispose clean it up.
            return Path.Combine(_Root, "out", relativePath);
        }

        [Fact]
        public void SetRootDir_AcceptsGameFolder_AndAFailedCallClearsIt()
        {
            _Util.SetRootDir(_Root);
            Assert.Empty(_Util.GetCatFiles());

            string noExe = Directory.CreateDirectory(Path.Combine(_Root, "empty")).FullName;
            Assert.Throws<Exception>(() => _Util.SetRootDir(noExe));
            // The failed call must also drop the root that was set at 86.
            Assert.Equal("Set the root directory first.", Assert.Throws<Exception>(() => _Util.GetCatFiles()).Message);
        }

        [Fact]
        public void SetRootDir_MissingFolderThrowsInvalidPath()
        {
            Assert.Equal("Invalid path", Assert.Throws<Exception>(() => _Util.SetRootDir(Path.Combine(_Root, "missing"))).Message);
        }

        [Fact]
        public void GetCatFiles_ThrowsBeforeARootIsSet()
        {
            Assert.Equal("Set the root directory first.", Assert.Throws<Exception>(() => _Util.GetCatFiles()).Message);
        }

        [Fact]
        public void GetCatFiles_ListsOnlyTheRootsCatFiles()
        {
            string cat1 = AddCat("01", ("a.txt", "a"));
            string cat2 = AddCat("02", ("b.txt", "b"));
            _Util.SetRootDir(_Root);
            // Sorted because listing order is not part of the contract; the .dat files and the exe
            // must not appear.
            Assert.Equal(new[] { cat1, cat2 }, _Util.GetCatFiles().OrderBy(f => f));
        }

        [Fact]
        public void GetFilesInCat_ReadsEntriesWithRunningOffsets()
        {
            string cat = AddCat("01", ("a.txt", new string('a', 10)), ("dir/with space/b c.txt", new string('b', 20)), ("c.txt", "ccccc"));
            var entries = _Util.GetFilesInCat(cat);

            // Offsets are running sums of the sizes 10, 20 and 5: 0, then 0+10=10, then 10+20=30.
            Assert.Equal(new long[] { 0, 10, 30 }, entries.Select(e => e.ByteOffset));
            Assert.Equal(new[] { 10, 20, 5 }, entries.Select(e => e.Size));
            // Spaces inside a path must survive splitting on spaces.
            Assert.Equal("dir/with space/b c.txt", entries[1].AssetPath);
            // OwningCat is the cat's file name without its extension.
            Assert.All(entries, e => Assert.Equal(("01", 1386000000, "md5"), (e.OwningCat, e.Timestamp, e.MD5Hash)));
        }

        [Theory]
        [InlineData("a.txt 1 1386000000\n")]
        [InlineData("a.txt" + EntryTail + "\nb.txt" + EntryTail)]
        public void GetFilesInCat_LineOfFewerThanFourPartsThrows(string catText)
        {
            // The first case has only three parts; in the second, the blank line between the
            // entries has fewer than four.
            string cat = Path.Combine(_Root, "01.cat");
            File.WriteAllText(cat, catText);
            Assert.Throws<Exception>(() => _Util.GetFilesInCat(cat));
        }

        [Fact]
        public void GetFilesInCat_RejectsWrongExtensionAndMissingFile()
        {
            Assert.Throws<Exception>(() => _Util.GetFilesInCat(Path.Combine(_Root, "XRebirth.exe")));
            Assert.Throws<Exception>(() => _Util.GetFilesInCat(Path.Combine(_Root, "missing.cat")));
        }

        [Fact]
        public void ExportAsset_WritesTheEntrysBytesFromItsDat()
        {
            AddCat("01", ("a.txt", "first cat"));
            // The wanted entry sits at offset 7, after "skipped", in the second cat's own .dat, so
            // reading the wrong file or offset gives other bytes.
            string cat = AddCat("02", ("b.txt", "skipped"), ("c.txt", "wanted"), ("d.txt", "after"));
            _Util.SetRootDir(_Root);
            // The game holds the .dat open for reading; export only reads it.
            using FileStream held = File.OpenRead(Path.ChangeExtension(cat, ".dat"));
            _Util.ExportAsset(_Util.GetFilesInCat(cat)[1], Path.Combine(_Root, "c.txt"));
            Assert.Equal("wanted", File.ReadAllText(Path.Combine(_Root, "c.txt")));
        }

        [Fact]
        public void ExportAsset_LeavesAnExistingFileUntouched()
        {
            string cat = AddCat("01", ("a.txt", "new"));
            string dest = Path.Combine(_Root, "a.txt");
            File.WriteAllText(dest, "old content");
            _Util.SetRootDir(_Root);
            _Util.ExportAsset(_Util.GetFilesInCat(cat)[0], dest);
            // The export leaves an existing destination alone.
            Assert.Equal("old content", File.ReadAllText(dest));
        }

        [Fact]
        public void ExportAsset_MissingDatThrows()
        {
            string cat = AddCat("01", ("a.txt", "a"));
            File.Delete(Path.ChangeExtension(cat, ".dat"));
            _Util.SetRootDir(_Root);
            Assert.Throws<Exception>(() => _Util.ExportAsset(_Util.GetFilesInCat(cat)[0], Path.Combine(_Root, "a.txt")));
        }

        [Fact]
        public void ExtractAll_WritesEveryEntryOfEveryCat()
        {
            AddCat("01", ("a.txt", "alpha"), ("sub/dir/b.txt", "beta"));
            string cat = AddCat("02", ("c d.txt", "gamma"));
            _Util.SetRootDir(_Root);
            using FileStream held = File.OpenRead(Path.ChangeExtension(cat, ".dat"));
            // The destination does not exist yet, so extraction has to create it along with
            // sub/dir.
            _Util.ExtractAll(Out("nested"), () => false);

            Assert.Equal("alpha", File.ReadAllText(Out("nested/a.txt")));
            Assert.Equal("beta", File.ReadAllText(Out("nested/sub/dir/b.txt")));
            Assert.Equal("gamma", File.ReadAllText(Out("nested/c d.txt")));
        }

        [Theory]
        [InlineData("../escaped.txt")]
        [InlineData("../out2/escaped.txt")]
        public void ExtractAll_PathLeavingTheDestinationThrows(string assetPath)
        {
            AddCat("01", (assetPath, "x"));
            _Util.SetRootDir(_Root);
            // The first path resolves to the root and the second to root/out2, whose path begins
            // with the same characters as root/out.
            Assert.Throws<Exception>(() => _Util.ExtractAll(Out(""), () => false));
        }

        [Fact]
        public void ExtractAll_CancelStopsAfterTheEntryJustWritten()
        {
            AddCat("01", ("a.txt", "a"), ("b.txt", "b"));
            AddCat("02", ("c.txt", "c"));
            _Util.SetRootDir(_Root);
            int polls = 0;
            // Cancellation is asked for at the first poll.
            _Util.ExtractAll(Out(""), () => { polls++; return true; });

            // A single poll with one file written means the check runs after a.txt is written, and
            // neither b.txt nor the second cat is reached.
            Assert.Equal(1, polls);
            Assert.Single(Directory.GetFiles(Out(""), "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ExtractAll_WithoutADestinationWritesIntoExtractedInTheRoot()
        {
            AddCat("01", ("sub/a.txt", "alpha"));
            _Util.SetRootDir(_Root);
            // This overload takes no destination and writes under Extracted in the root.
            _Util.ExtractAll(() => false);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_Root, "Extracted", "sub", "a.txt")));
        }
    }
}
