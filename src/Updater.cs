/*
 * Keeps the launcher current by comparing a date saved in a local version file with the
 * Last-Modified header of the update archive on the server. It works across two processes. In
 * normal mode UpdateApp clears leftovers from earlier runs and downloads the archive when the
 * dates differ. It then copies the running executable and the extractor libraries into an Updater
 * folder, starts that copy with the unpack keyword, the archive path and the server date in ticks,
 * and exits. In unpack mode the copy extracts the archive beside it, deletes it, saves the server
 * date, starts the launcher and exits.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using SevenZipExtractor;

namespace SAMPLauncher
{
    public class Updater
    {
        // Класс описывает процесс дозакачки и установки обновлений

        // Имя exe-файла "лаунчера"
        string launcherFile = "ExampleClient.exe";
        // Файл с обновлениями
        string launcherUrl = ConfigurationManager.AppSettings["launcherUrl"];
        // Файл, хранящий дату последнего обновления лаунчера
        string versionInfoFile = "appLastMod.ver";

        /// <summary>
        /// First command-line argument that switches UpdateApp into unpack mode; StartUnpacker
        /// passes it and UpdateApp checks for it.
        /// </summary>
        string unpackerModeKeyword = "unpack";

        /// <summary>
        /// Default archive path; in unpack mode it is replaced from the command line, and the
        /// extraction folder and version file both follow the archive's folder.
        /// </summary>
        string updatesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.rar");
        /// <summary>
        /// MinValue stands for "no readable local date", so any real server date differs from it
        /// and leads to a download.
        /// </summary>
        DateTime localModifiedDatetime = DateTime.MinValue;
        DateTime serverModifiedDatetime = DateTime.MinValue;

        public void UpdateApp()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Проверить, как запущено приложение. В случае передачи аргументов сразу перейти
            // к установке обновлений
            if ((args.Length > 1) && (args[1] == unpackerModeKeyword))
            {
                // Arguments are read as StartUnpacker builds them: args[2] is the archive path and
                // args[3] the server date as ticks, which turn back into the exact same DateTime.
                updatesFile = args[2];
                serverModifiedDatetime = new DateTime(long.Parse(args[3]));
                // The pause lets the starting process, which exits right after Process.Start,
                // finish before files in the folder are overwritten.
                Thread.Sleep(1000);
                // If the archive is missing or extraction fails, control falls through to the
                // normal check below, so this copy goes on as an ordinary updater.
                if (UnpackUpdates())
                {
                    SaveLastModifiedDate();
                    // The launcher is resolved beside the archive, that is in the program folder,
                    // not in the Updater folder this copy runs from.
                    string launcherApp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(updatesFile)), launcherFile);
                    Process.Start(launcherApp);
                    Environment.Exit(0);
                }
            }
            // Runs in both modes; a successful unpack has already exited above.
            DeleteUpdater();
            // A missing version file gives MinValue with no error, while an unparsable one is
            // reported; both lead to an update if the server answers.
            localModifiedDatetime = GetLocalLastModified(out Exception exc);
            // Сообщить о том, что произошла ошибка чтения версии лаунчера
            if (exc != null)
                MessageBox.Show(exc.ToString(), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            serverModifiedDatetime = GetServerLastModified(out Exception exception);
            if (exception != null)
                MessageBox.Show(exception.ToString(), "Не удалось проверить версию", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (localModifiedDatetime != serverModifiedDatetime)
                if (DownloadNewVersion())
                {
                    StartUnpacker();
                }
        }

        /// <summary>
        /// Прочитать дату последнего обновления лаунчера
        /// </summary>
        private DateTime GetLocalLastModified(out Exception exception)
        {
            // Сброс ошибки
            exception = null;

            // Получить путь к файлу с информацией о версии
            string versionInfoFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, versionInfoFile);
            // По возможности выполнить чтение и сравнить дату
            if (File.Exists(versionInfoFilePath))
            {
                string modified = File.ReadAllText(versionInfoFilePath);
                // Parsing uses the current culture, matching the ToString format written by
                // SaveLastModifiedDate.
                if (DateTime.TryParse(modified, out DateTime localLastModified))
                    return localLastModified;
                else
                    exception = new Exception("Не удалось прочитать файл " +  versionInfoFile + ". Будет выполнена попытка обновления лаунчера.");
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Получить дату последней генерации архива с обновлениями
        /// </summary>
        private DateTime GetServerLastModified(out Exception exception)
        {
            // Сброс ошибки
            exception = null;

            // Any failure, whether network or a response that is not an HttpWebResponse and fails
            // the cast, ends in the catch block.
            try
            {
                // Получить дату обновления архива
                WebRequest webRequest = WebRequest.Create(launcherUrl);
                using (WebResponse webResponse = webRequest.GetResponse())
                    return ((HttpWebResponse)webResponse).LastModified;
            }
            catch (Exception exc)
            {
                // The error is handed back instead of thrown so UpdateApp can show it and skip the
                // update.
                exception = exc;
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Обновить дату в локальном файле
        /// </summary>
        private void SaveLastModifiedDate()
        {
            // Stores the server date rather than the current time, so the next comparison in
            // UpdateApp finds both dates equal.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(updatesFile)), versionInfoFile), serverModifiedDatetime.ToString());
        }

        /// <summary>
        /// Скачать архив с обновлениями
        /// </summary>
        private bool DownloadNewVersion()
        {
            try
            {
                // Скачать файл с обновлениями
                using (WebClient client = new WebClient())
                {
                    // A null proxy makes the download bypass the system proxy settings.
                    client.Proxy = null;
                    client.DownloadFile(launcherUrl, updatesFile);
                }
                return true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString(), "Ошибка обновления", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
        }

        /// <summary>
        /// Запустить установку обновлений в отдельном процессе
        /// </summary>
        private void StartUnpacker()
        {
            // The random part gives each copy a unique name matching the updater[*].exe pattern
            // DeleteUpdater searches for. Because extraction runs from this copy, the executable
            // in the program folder is not locked.
            string updaterFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater", "updater[" + Path.GetRandomFileName() + "].exe");
            // The extractor and both 7z native libraries are copied beside the copy so it can open
            // the archive from the Updater folder.
            string sevenZipExtractor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SevenZipExtractor.dll");
            string sevenZipExtractorDest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater", "SevenZipExtractor.dll");
            string sevenZip_x86 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"x86", "7z.dll");
            string sevenZip_x86Dest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater", "x86", "7z.dll");
            string sevenZip_x64 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64", "7z.dll");
            string sevenZip_x64Dest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater", "x64", "7z.dll");
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater", "x86"));
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater", "x64"));
            // Copied without overwrite; the random name keeps the target new.
            File.Copy(Application.ExecutablePath, updaterFile);
            File.Copy(sevenZipExtractor, sevenZipExtractorDest, true);
            File.Copy(sevenZip_x86, sevenZip_x86Dest, true);
            File.Copy(sevenZip_x64, sevenZip_x64Dest, true);
            // The path is quoted so spaces keep it a single argument; ticks carry the date
            // exactly.
            Process.Start(updaterFile, unpackerModeKeyword + " \"" + updatesFile + "\" " + serverModifiedDatetime.Ticks);
            Environment.Exit(0);
        }

        private bool UnpackUpdates()
        {
            
            // Если обновления найдены - распаковать их
            if (File.Exists(updatesFile))
            {
                // Распаковать обновления
                bool result = UnpackArchive(updatesFile);
                // Удалить файл с обновлениями
                File.Delete(updatesFile);
                // The archive is deleted whether or not extraction succeeded, so a failed archive
                // is downloaded again on the next run.
                return result;
            }
            else return false;
        }

        private bool UnpackArchive(string archivePath)
        {
            string destination = Path.GetDirectoryName(Path.GetFullPath(archivePath));
            // The trailing separator keeps a sibling folder such as C:\AppOld from passing the
            // prefix test for C:\App.
            string destinationRoot = destination.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? destination
                : destination + Path.DirectorySeparatorChar;
            try
            {
                using (ArchiveFile archiveFile = new ArchiveFile(archivePath))
                {
                    foreach (Entry entry in archiveFile.Entries)
                    {
                        // An entry named ..\x.dll resolves outside the destination and is skipped.
                        string target = Path.GetFullPath(Path.Combine(destination, entry.FileName));
                        // Файлы за пределами папки программы не распаковываются
                        if (!target.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Existing files are overwritten.
                        entry.Extract(target, true);
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                // The first error stops extraction; entries already written stay in place.
                MessageBox.Show(exc.ToString(), "Распаковка обновлений", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
        }

        /// <summary>
        /// Kills running updater copies whose file name differs from the current executable's, then
        /// removes the Updater folder.
        /// </summary>
        private void DeleteUpdater()
        {
            string updaterDir = Path.Combine(Application.StartupPath, "Updater");
            if (Directory.Exists(updaterDir))
            {
                // Поиск и завершение процессов установки, запущенных ранее
                string[] updaterFiles = Directory.GetFiles(updaterDir, "updater[*].exe");
                for (int i = 0; i < updaterFiles.Length; i++)
                {
                    // Process names are file names without the extension, which is why the lookup
                    // strips it.
                    foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(updaterFiles[i])))
                    {
                        if (Path.GetFileName(updaterFiles[i]) == Path.GetFileName(Application.ExecutablePath))
                            // Если мы обнаружили себя, то нужно остановиться
                            continue;
                        else
                            // Иначе завершить работу предыдущей копии
                            p.Kill();
                    }
                    // The pause after each file lets killed processes exit before the folder is
                    // deleted.
                    Thread.Sleep(500);
                }
                
                // Удаление временных файлов установки
                try
                {
                    // Errors are ignored, for example a file still locked by a running copy; the
                    // folder is tried again on the next start.
                    Directory.Delete(updaterDir, true);
                }
                catch { }
            }
        }
    }
}
