/*
 * Checks that a short HTTP body makes FileDownloaderMT.Download throw. It also checks that a zip
 * with damaged entry data, or with a damaged local header, makes the decompressors throw at
 * UnzipFile or at ReadSize.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AOODownloader.UpdateUtils;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace AOODownloader.Tests
{
    /// <summary>
    /// A download cut short and a damaged archive fail their step instead of passing as done.
    /// </summary>
    public class BrokenInputTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "aoo-broken-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public async Task DownloadCutShortFails()
        {
            FileCache.Init(Path.Combine(this._root, "cache"));
            // Port 0 lets the system choose a free loopback port, which is read back for the url.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    stream.Read(new byte[4096], 0, 4096);
                    // The header promises 100000 bytes, but only 1000 follow before the connection
                    // closes.
                    var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n" + new string('x', 1000));
                    stream.Write(answer, 0, answer.Length);
                }
            });
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/part";
            var downloader = new FileDownloaderMT(new[] { "part" }, (file) => url, (file) => "0123456789abcdef0123456789abcdef");

            // Awaiting the server afterwards surfaces any error it hit and ends its task before
            // the listener stops.
            await Assert.ThrowsAnyAsync<Exception>(downloader.Download);
            await server;
            listener.Stop();
        }

        [Fact]
        public void DamagedArchiveFailsAnalysisAndDecompression()
        {
            Directory.CreateDirectory(this._root);
            var zip = Path.Combine(this._root, "game.zip");
            var data = new byte[10000];
            // Seeded random bytes barely compress, so the entry's data reaches well past offset
            // 5000 in the archive.
            new Random(3).NextBytes(data);
            using (var output = new ZipOutputStream(File.Create(zip)))
            {
                output.PutNextEntry(new ZipEntry("data.bin"));
                output.Write(data, 0, data.Length);
            }
            var bytes = File.ReadAllBytes(zip);

            // A damaged entry: the archive reads, but the entry's content does not.
            bytes[5000] ^= 0xFF;
            File.WriteAllBytes(zip, bytes);
            var damagedEntry = new ZipDecompressorMT(zip, Path.Combine(this._root, "out"));
            damagedEntry.Init();
            damagedEntry.ReadSize();
            Assert.ThrowsAny<Exception>(damagedEntry.UnzipFile);

            // A damaged local header: the archive's directory reads, but its entries do not.
            bytes[5000] ^= 0xFF;
            // Byte 5000 was just flipped back, so only byte 18 is damaged, inside the first local
            // header, which begins at offset 0.
            bytes[18] ^= 0xFF;
            File.WriteAllBytes(zip, bytes);
            var single = new ZipDecompressor(zip, this._root);
            single.Init();
            // Both decompressors must fail already at ReadSize, before any unzip.
            Assert.ThrowsAny<Exception>(single.ReadSize);
            var multi = new ZipDecompressorMT(zip, this._root);
            multi.Init();
            Assert.ThrowsAny<Exception>(multi.ReadSize);
        }

        public void Dispose()
        {
            if (Directory.Exists(this._root))
            {
                Directory.Delete(this._root, true);
            }
        }
    }
}
