// Заглушка библиотеки SevenZipExtractor: только то, что вызывает Updater.
// Архив (как бы он ни назывался) читается как ZIP средствами System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SevenZipExtractor
{
    public class ArchiveFile : IDisposable
    {
        readonly ZipArchive archive;

        public ArchiveFile(string archiveFilePath)
        {
            archive = ZipFile.OpenRead(archiveFilePath);
        }

        public IList<Entry> Entries => archive.Entries.Select(e => new Entry(e)).ToList();

        public void Dispose()
        {
            archive.Dispose();
        }
    }

    public class Entry
    {
        readonly ZipArchiveEntry entry;

        internal Entry(ZipArchiveEntry entry)
        {
            this.entry = entry;
        }

        public string FileName => entry.FullName;

        /// <summary>
        /// Распаковать запись в файл (или создать папку), создав недостающие папки
        /// </summary>
        public void Extract(string fileName, bool overwrite)
        {
            if (FileName.EndsWith("/"))
            {
                Directory.CreateDirectory(fileName);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            entry.ExtractToFile(fileName, overwrite);
        }
    }
}
