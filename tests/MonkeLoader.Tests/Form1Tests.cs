/*
 * Exercises Form1 through its named controls. Each test gets a fresh shown form and its own temp
 * tree: a.dll at the root, b.dll two folders down, and a text file that is not a DLL. Tests fill
 * the list either by clicking scan or by invoking the private ScanDirectory through reflection,
 * then check list rows and status text. WaitUntil pumps the message loop so the test can watch a
 * running scan, and Dispose closes the form and removes the tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MonkeLoader
{
    // Drives the real Form1 as a user does: shown, controls found by Name, buttons clicked.
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives each test instance its own folder, so test runs never share or
        /// collide over files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "MonkeLoaderTests-" + Guid.NewGuid().ToString("N"));
        private readonly string aDll;
        private readonly string bDll;
        private readonly Form1 form = new Form1();

        public Form1Tests()
        {
            string deep = Path.Combine(root, "one", "two");
            Directory.CreateDirectory(deep);
            aDll = Path.Combine(root, "a.dll");
            bDll = Path.Combine(deep, "b.dll");
            File.WriteAllText(aDll, "a");
            // The contents differ from the "old" file written later, so a byte comparison shows
            // which file ended up in the destination.
            File.WriteAllText(bDll, "b bytes");
            // The scan is expected to skip this non-DLL file.
            File.WriteAllText(Path.Combine(root, "notes.txt"), "not a dll");
            // PerformClick does nothing unless the button can be selected, which requires a shown
            // form.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            // A recursive delete is needed because the tree holds nested folders and files.
            Directory.Delete(root, true);
        }

        [Fact]
        public void ScanListsDllsUntilCancel()
        {
            Find<Button>("scanButton").PerformClick();
            // A row appearing while the status still says scanning means the scan is in progress.
            WaitUntil(() => List.Items.Count > 0 && Status == "Scanning for DLLs...");
            int listed = List.Items.Count;

            // A second click while scanning starts no second scan that Cancel could not stop.
            Find<Button>("scanButton").PerformClick();
            Assert.Equal(listed, List.Items.Count);

            Find<Button>("cancelButton").PerformClick();
            WaitUntil(() => Status == "Scan canceled.");

            // Even a partial scan must list only .dll paths.
            Assert.All(List.Items.Cast<string>(), row => Assert.EndsWith(".dll", row));
            Assert.False(Find<Button>("cancelButton").Visible);
            Assert.True(Find<Button>("scanButton").Enabled);
        }

        [Fact]
        public void ScanDirectoryListsOnlyDllFilesAtEveryDepth()
        {
            ScanTree();

            // Sorting makes the check independent of scan order: "a.dll" sorts before "one".
            Assert.Equal(new[] { aDll, bDll }, List.Items.Cast<string>().OrderBy(row => row));
        }

        [Fact]
        public void SearchFiltersIgnoringCaseAndBlankShowsAll()
        {
            ScanTree();

            // "B.DLL" matches only the b.dll path once case is ignored.
            Search("B.DLL");
            Assert.Equal(new[] { bDll }, List.Items.Cast<string>());
            Assert.Equal("Search results: 1 DLL(s) found.", Status);

            Search("   ");
            Assert.Equal(2, List.Items.Count);
            Assert.Equal("Showing all DLLs.", Status);
        }

        [Fact]
        public void InstallCopiesSelectedDllOverExistingFile()
        {
            ScanTree();
            string destination = Path.Combine(root, "destination");
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(destination, "b.dll"), "old");
            // The private destination field is set directly so the install goes into the test
            // folder.
            typeof(Form1).GetField("selectedPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, destination);

            List.SelectedItem = bDll;
            Find<Button>("installButton").PerformClick();

            // Identical bytes show that the pre-existing "old" file was overwritten.
            Assert.Equal(File.ReadAllBytes(bDll), File.ReadAllBytes(Path.Combine(destination, "b.dll")));
            Assert.Equal("Installed b.dll to " + destination, Status);
        }

        private ListBox List => Find<ListBox>("dllListBox");

        private string Status => Find<Label>("statusLabel").Text;

        private T Find<T>(string name) where T : Control
        {
            // A deep search covers nested containers, and Single fails if the name is missing or
            // repeated.
            return (T)form.Controls.Find(name, true).Single();
        }

        private void ScanTree()
        {
            // The call is synchronous with a token that never cancels, so the whole tree is listed
            // when it returns.
            typeof(Form1).GetMethod("ScanDirectory", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { root, CancellationToken.None });
        }

        private void Search(string text)
        {
            Find<TextBox>("searchBox").Text = text;
            Find<Button>("searchButton").PerformClick();
        }

        private static void WaitUntil(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromMinutes(2), "Timed out waiting for the window.");
                // This processes queued window messages so the form can update while the test
                // waits. Sleep keeps the loop from spinning the CPU.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
