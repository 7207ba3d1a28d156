/*
 * Rebuilds named files from the entry lists of 7z archives: for each archive entry, it looks for a
 * loose file in a recovery folder with the same size and CRC-32, and copies any match to the
 * destination under the entry's name and stored times. The button handler reads the text boxes and
 * then runs Process7zList on a worker thread. Process7zList walks the folders and calls
 * ProcessFile for each archive, and ProcessFile calls SearchForFile for each entry. Shared fields
 * carry the skip settings and the stop flag into the worker. Every UI access from the worker goes
 * through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Force.Crc32;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using Path = System.IO.Path;

namespace FILENAMES7ZIP
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Set by the Stop button and polled between root folders, subfolders and archives; an
        /// archive already open runs to its end.
        /// </summary>
        private bool stopall = false;
        /// <summary>
        /// When true, an entry whose destination file already exists is neither searched for nor
        /// copied.
        /// </summary>
        private bool SkipFileIfExist = true;
        /// <summary>
        /// While true, folders are walked but their archives are not read; Process7zList clears it
        /// on reaching a folder whose path equals StartFolder exactly.
        /// </summary>
        private bool SkipFolder = false;
        /// <summary>
        /// Compared as a plain string: for a root folder it is checked against the raw line text,
        /// and for a subfolder against DirectoryInfo.FullName.
        /// </summary>
        private string StartFolder;

        public MainWindow()
        {
            InitializeComponent();
            title1.Content = "Recovery structure for Qlocker version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        }

        private async void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Removing carriage returns before splitting on line feeds keeps Windows line endings
            // out of the paths; blank lines are filtered out below.
            var NasFolders = this.NasFolders.Text.Replace("\r","").Split('\n').ToList();
            var RecoveryFolder = this.RecoveryFolder.Text;
            var DestinationFolder = this.DestinationFolder.Text;

            StartFolder = StartFolderTextBox.Text;
            // Any non-empty start folder turns on skipping until that folder is reached.
            SkipFolder = StartFolder != "";

            SkipFileIfExist = skipfileexistChekbox.IsChecked.GetValueOrDefault(false);
            // The walk runs off the UI thread, and the await completes only when every root is
            // done or the run is stopped.
            await Task.Run(() =>
            {
                // The flag is reset inside the task, so a Stop pressed before the worker starts
                // has no effect.
                stopall = false;
                log("Process start;");
                foreach (var NasFolder in NasFolders.Where(o => o != ""))
                {
                    if (stopall) break;

                    // Each root is passed both as the current folder and as the root that relative
                    // paths are measured from.
                    Process7zList(NasFolder, NasFolder);

                }
                if (stopall) log("Process stopped;");
                log("Process end;");
            });
        }

        /// <summary>
        /// Returns Folder from the start of the root's last path component, so the root's own name
        /// is kept; e.g. root "D:\nas\share" gives index 7, and "D:\nas\share\docs" becomes
        /// "share\docs".
        /// </summary>
        private string GetRelativePath(string Folder, string NasFolder)
        {
            var RootNameStart = NasFolder.LastIndexOf("\\") + 1;

            return Folder.Substring(RootNameStart);
        }
        /// <summary>
        /// Depth-first walk: this folder's archives first, then each subfolder. An exception is
        /// logged and abandons the rest of this subtree, while the caller goes on with its
        /// siblings.
        /// </summary>
        private void Process7zList(string Folder, string NasFolder)
        {
            try
            {
                bool TmpSkipFolder = false;
                if (SkipFolder == true)
                {
                    if (Folder != StartFolder)
                    {
                        TmpSkipFolder = true;
                    }
                    else
                    {
                        // This clears the shared field, so this folder, its subfolders and all
                        // later roots are processed.
                        SkipFolder = false;
                    }
                }

                DirectoryInfo DirInfo = new DirectoryInfo(Folder);
                if (TmpSkipFolder == false)
                {
                    log("Reading folder; " + DirInfo.FullName);
                    foreach (var item in DirInfo.EnumerateFiles("*.7z"))
                    {
                       Thread.Yield();
                       Thread.Sleep(1);
                        if (stopall) return;
                        ProcessFile(item, DirInfo.FullName, NasFolder);
                    }
                }

                // Subfolders are visited even when this folder's archives were skipped, so the
                // start folder is found at any depth.
                foreach (var DirItem in DirInfo.GetDirectories())
                {
                    if (stopall) return;
                    Process7zList(DirItem.FullName, NasFolder);
                }
            }
            catch (Exception ex)
            {
                log("Error On Process7zList;" +Folder);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var uri = "https://www.paypal.com/donate?hosted_button_id=YOUR_BUTTON_ID";
            ProcessStartInfo sInfo = new ProcessStartInfo(uri);
            sInfo.UseShellExecute = true;
            Process.Start(sInfo);
        }

        /// <summary>
        /// Reads only the entry headers of one archive and never extracts entry data; the content
        /// that is written comes from the matching recovery file.
        /// </summary>
        private void ProcessFile(FileInfo item, string Folder, string NasFolder)
        {
            try
            {
                string DestinationFolder = ""; string RecoveryFolder = "";
                // Text boxes can only be read on the UI thread, so they are fetched again for each
                // archive; edits made during a run apply to later archives.
                Dispatcher.Invoke(() =>
                {
                    DestinationFolder = this.DestinationFolder.Text;
                    RecoveryFolder = this.RecoveryFolder.Text;
                });
                log("open file; " + item.FullName);

                using (SevenZipArchive archive = SharpCompress.Archives.SevenZip.SevenZipArchive.Open(item.FullName))
                {
                    foreach (var entry in archive.Entries)
                    {
                        SevenZipArchiveEntry2 alldata = new()
                        {
                            Folder=Folder,
                            Crc = entry.Crc,
                            Key = entry.Key,
                            LinkTarget = entry.LinkTarget,
                            CompressedSize = entry.CompressedSize,
                            Size = entry.Size,
                            LastModifiedTime = entry.LastModifiedTime,
                            CreatedTime = entry.CreatedTime,
                            LastAccessedTime = entry.LastAccessedTime,
                            ArchivedTime = entry.ArchivedTime,
                            IsEncrypted = entry.IsEncrypted,
                            IsDirectory = entry.IsDirectory
                        };

                        // The destination mirrors the archive's place; e.g. destination "E:\out",
                        // relative "share\docs" and key "a\b.txt" give
                        // "E:\out\share\docs\a\b.txt".
                        var relativePath = GetRelativePath(Folder, NasFolder);
                        var DestFolder = Path.Combine(DestinationFolder, relativePath);
                        var DestFileName = Path.Combine(DestFolder, alldata.Key);

                        // Keys that resolve outside the mirrored folder, through ".." or a rooted
                        // path, are logged and passed over.
                        if (!IsWithinFolder(DestFolder, DestFileName))
                        {
                            log("Invalid entry name skip; " + alldata.Key);
                            continue;
                        }

                        // Directory entries carry no content; folders are created when a file is
                        // copied into them.
                        if (alldata.IsDirectory) continue;

                        if(SkipFileIfExist==true)
                        {
                            if(File.Exists (DestFileName))
                            {
                                log("file exist skip; " + DestFileName);
                                continue;
                            }
                        }


                        //search
                        var FoundFilePath = SearchForFile(alldata, RecoveryFolder);
                        // SearchForFile returns an empty string both when nothing matches and when
                        // the search fails.
                        if (FoundFilePath != "")
                        {

                            FileInfo srcfile = new FileInfo(FoundFilePath);


                            if (!Directory.Exists(Path.GetDirectoryName(DestFileName)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(DestFileName));
                            }

                            // Any existing destination file is overwritten.
                            srcfile.CopyTo(DestFileName, true);

                            // Times stored in the archive replace those on the new copy; any time
                            // the entry lacks stays as the copy set it.
                            if (alldata.CreatedTime.HasValue==true) File.SetCreationTime(DestFileName , alldata.CreatedTime.Value);
                            if (alldata.LastModifiedTime.HasValue==true) File.SetLastWriteTime(DestFileName , alldata.LastModifiedTime.Value);
                            if (alldata.LastAccessedTime.HasValue==true) File.SetLastAccessTime(DestFileName , alldata.LastAccessedTime.Value);

                            log("Stored file to ; " + DestFileName);

                            // The matched recovery file is renamed in place with an underscore
                            // prefix ("x.dat" becomes "_x.dat"); if that name already exists the
                            // move throws, and the outer catch ends this archive.
                            var newName = srcfile.DirectoryName + @"\_" + srcfile.Name;
                            File.Move(FoundFilePath, newName);
                        }
                        else
                        {
                            log("File not found; " + DestFileName);
                        }


                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure, such as a damaged or non-7z file, ends the processing of this
                // archive.
                log("Error processing file; " + item.Name);
            }
        }

        /// <summary>
        /// Both paths are made absolute and one is expressed relative to the other. The result
        /// counts as inside unless it is "..", starts with ".." plus a separator, or is rooted, as
        /// it is on another drive. An empty argument stands for the current directory. E.g.
        /// "E:\out\x" with "E:\out\x\..\y.txt" gives "..\y.txt", so false.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            var relative = Path.GetRelativePath(baseFull, Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path));
            return relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
                && !Path.IsPathRooted(relative);
        }

        /// <summary>
        /// Recursively lists the recovery folder's files that have the key's extension and exactly
        /// the entry's size. Only those files are read and hashed, and the first one whose CRC
        /// equals the entry's is returned. E.g. key "docs\report.pdf" of 1024 bytes gives the
        /// pattern "*.pdf", and only 1024-byte files are read.
        /// </summary>
        private string  SearchForFile(SevenZipArchiveEntry2 alldata, string folder)
        {
            try
            {


                string filename = alldata.Key;
                // Used only for its extension, so the key need not exist; a key with no extension
                // gives the pattern "*", which matches every file.
                FileInfo file = new(filename);
                var size = alldata.Size;
                var CurrentCrc = alldata.Crc;

                DirectoryInfo hdDirectoryInWhichToSearch = new(folder);
                IEnumerable<FileInfo> filesInDir = hdDirectoryInWhichToSearch.EnumerateFiles("*" + file.Extension, SearchOption.AllDirectories).Where(o=>o.Length == size);

                foreach (FileInfo foundFile in filesInDir)
                {
                    // Reads each candidate in blocks, so files over 2 GB work too; the uint result
                    // is widened to long to compare with the entry's Crc.
                    uint crc = 0; var buffer = new byte[81920]; int read;
                    using (var stream = File.OpenRead(foundFile.FullName))
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) crc = Crc32Algorithm.Append(crc, buffer, 0, read);
                    if (crc == CurrentCrc)
                    {
                        return foundFile.FullName;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error on one candidate, such as a locked file, ends the whole search rather
                // than moving on to the next file.
                return "";
            }
            return "";
        }
        /// <summary>
        /// Timestamps the message, adds it to the on-screen log and appends it to a file in the
        /// user's Documents folder, all synchronously on the UI thread; any failure is swallowed,
        /// so logging does not interrupt the worker.
        /// </summary>
        private void log(string s)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    var datetimeString = DateTime.Now.ToString("G") + "; " + s + Environment.NewLine;
                    // Oldest lines are removed one at a time until at most 200 remain, and then
                    // the new line is added.
                    while (logText.LineCount > 200)
                    {
                        logText.Text = logText.Text.Remove(0, logText.GetLineLength(0));
                    }

                    logText.Text += datetimeString;
                    logText.ScrollToEnd();

                    string logFile = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"//FileName27zip.log";
                    File.AppendAllText(logFile, datetimeString);
                });
            }
            catch { }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Only sets the flag; the worker stops at its next check.
            stopall = true;
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // No is the default button, and any answer other than Yes cancels the close.
            var result = MessageBox.Show("Exit Application ?", "Exit Application", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
            else
            {
                log("Exit From Application;");
            }
        }


    }
}
