/*
 * Runs the built ExampleClient.exe under Mono in a throwaway copy of its folder against a local
 * HttpListener that answers every request with a fixed Last-Modified date and the same in-memory
 * zip. The client finds the server through launcherUrl in its written config file. The shared
 * request counter and the files left in the folder show what each run did. Dispose stops the
 * process and the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SAMPLauncher.Tests
{
    // Запускает собранный ExampleClient.exe под Mono в копии папки программы
    // против сервера обновлений на 127.0.0.1
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Sent as Last-Modified in RFC 1123 form, and expected back in appLastMod.ver after a
        /// successful update.
        /// </summary>
        static readonly DateTime ServerDate = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string app;
        readonly HttpListener listener = new HttpListener();
        byte[] archive;
        Process client;
        int requests;

        public UpdaterTests()
        {
            app = Path.Combine(root, "app");
            // The 7z.dll copies keep their x86 and x64 subfolders, so each folder is created
            // before copying.
            foreach (string file in new[] { "ExampleClient.exe", "SevenZipExtractor.dll", "x86/7z.dll", "x64/7z.dll" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, file)));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(app, file));
            }
            using (MemoryStream stream = new MemoryStream())
            {
                // The zip must be disposed before ToArray, or its central directory is never
                // written. The second entry climbs one level, to root, and is used to check that
                // nothing is written outside app.
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                    foreach (string name in new[] { "data/news.txt", "../outside.txt" })
                        using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                            writer.Write(name);
                archive = stream.ToArray();
            }
            // Binding port 0 makes the system pick a free port, which is freed again so
            // HttpListener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/launcher/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // The server ignores the request path, so Release.rar still receives the zip.
            File.WriteAllText(Path.Combine(app, "ExampleClient.exe.config"),
                "<configuration><appSettings><add key=\"launcherUrl\" value=\"" + url + "Release.rar\" /></appSettings></configuration>");
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    // Throws once Dispose closes the listener, and the empty catch then ends the
                    // thread.
                    HttpListenerContext context = listener.GetContext();
                    // Interlocked, because the test thread reads the counter with Volatile.Read.
                    Interlocked.Increment(ref requests);
                    context.Response.Headers[HttpResponseHeader.LastModified] = ServerDate.ToString("R");
                    context.Response.OutputStream.Write(archive, 0, archive.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }

        void RunClient()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "ExampleClient.exe") { WorkingDirectory = app, UseShellExecute = false };
            // Сообщения об ошибках некому закрыть: без дисплея программа завершается на них
            info.EnvironmentVariables.Remove("DISPLAY");
            client = Process.Start(info);
            // Only this first process is awaited, and for at most 30 seconds. A client restarted
            // later is not tracked.
            Assert.True(client.WaitForExit(30000));
        }

        [Fact]
        public void NewerArchiveIsUnpackedByUpdaterCopyAndClientRestarts()
        {
            RunClient();
            Assert.True(Directory.Exists(Path.Combine(app, "Updater")));
            // Третий запрос делает ExampleClient.exe, снова запущенный после распаковки
            for (int i = 0; i < 300 && Volatile.Read(ref requests) < 3; i++)
                Thread.Sleep(100);
            // The polling waits up to 300 × 100 ms. One download run plus one up-to-date check
            // gives 2 + 1 = 3.
            Assert.Equal(3, requests);
            Assert.Equal("data/news.txt", File.ReadAllText(Path.Combine(app, "data", "news.txt")));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Assert.False(File.Exists(Path.Combine(app, "updates.rar")));
            Assert.False(Directory.Exists(Path.Combine(app, "Updater")));
            Assert.Equal(ServerDate, DateTime.Parse(File.ReadAllText(Path.Combine(app, "appLastMod.ver"))).ToUniversalTime());
        }

        [Fact]
        public void FailedUnpackSavesNoDateAndNextStartDownloadsAgain()
        {
            // Архив, скачанный не полностью
            Array.Resize(ref archive, archive.Length / 2);
            // Each run downloads the broken archive and fails to unpack it, so no date is stored.
            // Both runs download, giving the 4 requests asserted below.
            RunClient();
            RunClient();
            Assert.Equal(4, requests);
            Assert.False(File.Exists(Path.Combine(app, "appLastMod.ver")));
        }

        [Fact]
        public void UpToDateClientDownloadsNothingAndRemovesLeftoverUpdater()
        {
            // With this date already stored, one request is expected and no download.
            File.WriteAllText(Path.Combine(app, "appLastMod.ver"), ServerDate.ToLocalTime().ToString());
            Directory.CreateDirectory(Path.Combine(app, "Updater"));
            File.WriteAllText(Path.Combine(app, "Updater", "updater[old].exe"), string.Empty);
            RunClient();
            Assert.Equal(1, requests);
            Assert.False(Directory.Exists(Path.Combine(app, "Updater")));
            Assert.False(File.Exists(Path.Combine(app, "updates.rar")));
            Assert.False(Directory.Exists(Path.Combine(app, "data")));
        }

        public void Dispose()
        {
            // Kills the client only if it is still running, for example after a timeout.
            if (client != null && !client.HasExited)
                client.Kill();
            listener.Close();
            Directory.Delete(root, true);
        }
    }
}
