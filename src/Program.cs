/*
 * Updates three client applications and builds update packages for the server side, handling each
 * command-line argument in turn. A server flag zips the bin folder into the update package, merges
 * the same files into the install package and writes a timestamp file beside them. A kill flag
 * ends the running processes of two named apps. An app flag picks a local storage folder and a
 * remote folder under the base URL, which a text file in the user's application data can replace.
 * If the remote timestamp is newer than the one last saved locally, the app is stopped, its
 * package is downloaded and extracted over the working directory, and the app is then restarted.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Collections.Generic;
using System.IO.Compression;

namespace PosUpdater
{
    internal class Program
    {
        /// <summary>
        /// Shared across loop iterations, but reloaded from each app's LastCheck.txt before the
        /// comparison, so one app's value is not reused for the next.
        /// </summary>
        private static DateTime LastUpdateDate = new DateTime(2000, 1, 1);

        /// <summary>
        /// Returns null when an entry name resolves outside baseDir. The trailing separator
        /// matters: with root C:\App\, the path C:\AppOther\x is rejected because it does not start
        /// with C:\App\. The comparison ignores case.
        /// </summary>
        private static string GetExtractPath(string baseDir, string entryName)
        {
            var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(root, entryName));
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? target : null;
        }

        private static void Main(string[] args)
        {
            var dataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\VELLENO\\";
            var updateUrl = "http://updates.example:1060";

            if (File.Exists(dataPath + @"POS\UpdateUrl.txt"))
            {
                updateUrl = File.ReadAllText(dataPath + @"POS\UpdateUrl.txt").Trim();
            }

            foreach (var arg in args)
            {
                // Defaults for any argument; the update block below runs only for the three app
                // flags, and each of those sets both values itself.
                var appName = "POS";
                var updateInfoUrl = updateUrl + "/POS%20Backend%20Update/";

                switch (arg.ToLower())
                {
                    case "-pos_backend":
                        appName = "POS";
                        updateInfoUrl = updateUrl + "/POS%20Backend%20Update/";
                        break;

                    case "-pos_frontend":
                        appName = "VELLENO POS";
                        updateInfoUrl = updateUrl + "/POS%20Frontend%20Update/";
                        break;

                    case "-kot":
                        appName = "VELLENO - RMS";
                        updateInfoUrl = updateUrl + "/KOT%20Update/";
                        break;

                    case "-server":
                        // Old outputs are removed first because CreateFromDirectory throws if the
                        // destination zip already exists.
                        if (File.Exists(Environment.CurrentDirectory + "\\UpdatePackage.zip")) File.Delete(Environment.CurrentDirectory + "\\UpdatePackage.zip");
                        if (File.Exists(Environment.CurrentDirectory + "\\UpdateInfo.txt")) File.Delete(Environment.CurrentDirectory + "\\UpdateInfo.txt");
                        ZipFile.CreateFromDirectory(Environment.CurrentDirectory + "\\bin", Environment.CurrentDirectory + "\\UpdatePackage.zip");

                        using (var archive = ZipFile.Open(Environment.CurrentDirectory + "\\InstallPackage.zip", ZipArchiveMode.Update))
                        {
                            // Only the top-level files of bin are merged here, while the update
                            // package above also includes its subfolders.
                            var files = Directory.GetFiles(Environment.CurrentDirectory + "\\bin");
                            foreach (var file in files)
                            {
                                // Matching is by file name only, and just the first matching entry
                                // is deleted before the file is added again at the archive root.
                                if (archive.Entries.Any(x => x.Name == new FileInfo(file).Name))
                                    archive.Entries.First(x => x.Name == new FileInfo(file).Name).Delete();
                                archive.CreateEntryFromFile(file, new FileInfo(file).Name);
                            }
                        }
                        // Clients read this text with DateTime.Parse and compare it with their own
                        // saved check time.
                        File.WriteAllText(Environment.CurrentDirectory + "\\UpdateInfo.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        break;

                    case "-kill":
                        var backendProcesses = Process.GetProcessesByName("POS");
                        for (var i = 0; i < backendProcesses.Length; i++)
                        {
                            var process = backendProcesses[i];
                            process.Kill();
                            Thread.Sleep(1000);
                        }

                        var frontendProcesses = Process.GetProcessesByName("VELLENO POS");
                        foreach (var process in frontendProcesses)
                        {
                            process.Kill();
                            Thread.Sleep(1000);
                        }
                        break;
                }

                // Arguments such as -server, -kill or -install stop here, so they never start an
                // update or restart an app.
                if (new List<string>() { "-pos_backend", "-pos_frontend", "-kot" }.Any(x => x == arg.ToLower()))
                {
                    try
                    {
                        var packageName = "UpdatePackage.zip";
                        // A -install argument anywhere in the list switches every app flag to the
                        // full package.
                        if (args.Any(x => x.ToLower() == "-install")) packageName = "InstallPackage.zip";

                        var storagePath = dataPath + appName + "\\";
                        if (!Directory.Exists(storagePath + @"Downloads")) Directory.CreateDirectory(storagePath + @"Downloads");

                        if (File.Exists(storagePath + @"LastCheck.txt"))
                        {
                            // Without a saved file, a fixed early default is used, so almost any
                            // remote timestamp counts as newer.
                            LastUpdateDate = DateTime.Parse(File.ReadAllText(storagePath + @"LastCheck.txt"));
                        }
                        else LastUpdateDate = new DateTime(2000, 1, 1);

                        using (var wc = new WebClient())
                        {
                            var update = wc.DownloadString(updateInfoUrl + "UpdateInfo.txt");
                            // An empty response skips the update, but the app is still started
                            // again below.
                            if (!String.IsNullOrEmpty(update))
                            {
                                var updated = DateTime.Parse(update);
                                if (updated > LastUpdateDate)
                                {
                                    // The app is stopped before its files are overwritten, because
                                    // Windows locks running executables.
                                    foreach (var process in Process.GetProcessesByName(appName))
                                    {
                                        process.Kill();
                                        Thread.Sleep(1000);
                                    }

                                    Console.WriteLine("Repairing software files. Please wait...");

                                    // A new GUID folder for each download keeps it separate from
                                    // earlier downloads.
                                    var folderName = Guid.NewGuid().ToString().ToUpper();
                                    Directory.CreateDirectory(storagePath + @"Downloads\" + folderName);
                                    wc.DownloadFile(updateInfoUrl + packageName, storagePath + @"Downloads\" + folderName + "\\UpdatePackage.zip");

                                    using (var package = ZipFile.OpenRead(storagePath + @"Downloads\" + folderName + "\\UpdatePackage.zip"))
                                    {
                                        foreach (var file in package.Entries)
                                        {
                                            // FullName is compared, so only a systemcheck.exe at
                                            // the archive root is skipped.
                                            if (file.FullName.ToLower() == "systemcheck.exe") continue;
                                            var targetPath = GetExtractPath(Environment.CurrentDirectory, file.FullName);
                                            if (targetPath == null) continue;
                                            // The directory is created before the name check, so
                                            // directory entries such as "sub/", which have an
                                            // empty Name, still produce their folders.
                                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                                            if (String.IsNullOrEmpty(file.Name)) continue;
                                            if (File.Exists(targetPath))
                                                File.Delete(targetPath);

                                            file.ExtractToFile(targetPath);
                                        }
                                    }
                                    // Local time is stored, not the server's value. For example, a
                                    // server stamp of 10:00 applied at 10:05 stores 10:05, and a
                                    // later server stamp of 11:00 triggers the next update.
                                    File.WriteAllText(storagePath + @"LastCheck.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    Console.WriteLine("Repair Complete.");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Network, parse and file errors are printed and held on screen for two
                        // seconds, and the restart below still runs.
                        Console.WriteLine(ex.GetBaseException().Message);
                        Thread.Sleep(2000);
                    }
                    // The app is restarted from the working directory whether or not an update
                    // happened.
                    Process.Start(Environment.CurrentDirectory + "\\" + appName + ".exe");
                }
            }
        }
    }
}
