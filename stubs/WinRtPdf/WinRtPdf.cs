// Stand-in for WinRT's PDF API (Windows.Data.Pdf, Windows.Storage.Streams), which a net48 build
// here cannot reach: only the members PrintJob calls. Page count and size come from Debian's
// pdfinfo, page pictures from pdftoppm (poppler-utils).
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    internal interface IInputStream { }
    internal interface IOutputStream { }

    /// <summary>Bytes in memory; its input and output views read and write the same buffer.</summary>
    internal sealed class InMemoryRandomAccessStream : IInputStream, IOutputStream, IDisposable
    {
        internal readonly MemoryStream Data = new();
        public ulong Size => (ulong)Data.Length;
        /// <summary>
        /// Both views return this same object and move the one shared MemoryStream position; the
        /// WinRT methods return separate stream objects, each starting at the given position.
        /// </summary>
        public IOutputStream GetOutputStreamAt(ulong position) { Data.Position = (long)position; return this; }
        public IInputStream GetInputStreamAt(ulong position) { Data.Position = (long)position; return this; }
        public void Dispose() => Data.Dispose();
    }

    internal sealed class DataWriter(IOutputStream stream) : IDisposable
    {
        private InMemoryRandomAccessStream? target = (InMemoryRandomAccessStream)stream;
        private readonly MemoryStream pending = new();
        public void WriteBytes(byte[] value) => pending.Write(value, 0, value.Length);
        public Task<uint> StoreAsync()
        {
            var n = (uint)pending.Length;
            pending.WriteTo(target!.Data);
            pending.SetLength(0);
            return Task.FromResult(n);
        }
        public Task<bool> FlushAsync() => Task.FromResult(true);
        public IOutputStream? DetachStream() { var t = target; target = null; return t; }
        public void Dispose() => target?.Dispose();
    }

    internal sealed class DataReader(IInputStream stream) : IDisposable
    {
        private readonly InMemoryRandomAccessStream source = (InMemoryRandomAccessStream)stream;
        private readonly MemoryStream loaded = new();
        public Task<uint> LoadAsync(uint count)
        {
            var buffer = new byte[count];
            var n = source.Data.Read(buffer, 0, (int)count);
            loaded.Write(buffer, 0, n);
            loaded.Position = 0;
            return Task.FromResult((uint)n);
        }
        public void ReadBytes(byte[] value) => loaded.Read(value, 0, value.Length);
        /// <summary>
        /// Disposing this stub's reader leaves the source stream open, while the WinRT DataReader
        /// closes its underlying stream unless it was detached first.
        /// </summary>
        public void Dispose() => loaded.Dispose();
    }
}

namespace Windows.Data.Pdf
{
    internal sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }

    internal sealed class PdfDocument
    {
        private readonly byte[] pdf;
        private readonly List<Windows.Foundation.Size> sizes;
        private PdfDocument(byte[] pdf, List<Windows.Foundation.Size> sizes) { this.pdf = pdf; this.sizes = sizes; }
        public uint PageCount => (uint)sizes.Count;

        /// <summary>Throws when pdfinfo cannot read the bytes as a PDF.</summary>
        public static Task<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream stream) => Task.Run(() =>
        {
            var pdf = stream.Data.ToArray();
            var info = Poppler.Run("pdfinfo", pdf, "-f 1 -l 100000");
            // "Page    2 size: 842 x 595 pts (A4)": points are 1/72 inch, sizes are in DIP (1/96).
            var sizes = Regex.Matches(info, @"^Page\s+\d+\s+size:\s+([\d.]+)\s+x\s+([\d.]+)", RegexOptions.Multiline)
                .Cast<Match>().Select(m => new Windows.Foundation.Size(
                    double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 96 / 72,
                    double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72)).ToList();
            return new PdfDocument(pdf, sizes);
        });

        public PdfPage GetPage(uint index) => new(pdf, index, sizes[(int)index]);
    }

    internal sealed class PdfPage(byte[] pdf, uint index, Windows.Foundation.Size size) : IDisposable
    {
        public Windows.Foundation.Size Size => size;

        /// <summary>PNG of the page, DestinationWidth pixels wide.</summary>
        public Task RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options) => Task.Run(() =>
        {
            var n = index + 1;
            var png = Poppler.RunBytes("pdftoppm", pdf, $"-png -f {n} -l {n} -singlefile -scale-to-x {options.DestinationWidth} -scale-to-y -1");
            stream.Data.SetLength(0);
            stream.Data.Write(png, 0, png.Length);
        });

        public void Dispose() { }
    }

    internal static class Poppler
    {
        public static string Run(string tool, byte[] pdf, string args) => System.Text.Encoding.UTF8.GetString(RunBytes(tool, pdf, args));

        /// <summary>The PDF goes to a temporary file; the tool writes its answer to stdout
        /// (pdftoppm does so when it is given no output root).</summary>
        public static byte[] RunBytes(string tool, byte[] pdf, string args)
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, pdf);
                var info = new ProcessStartInfo(tool, args + " \"" + file + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = Process.Start(info)!;
                using var output = new MemoryStream();
                var error = p.StandardError.ReadToEndAsync();
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidDataException(tool + ": " + error.Result.Trim());
                return output.ToArray();
            }
            finally { File.Delete(file); }
        }
    }
}

namespace Windows.Foundation
{
    internal readonly struct Size(double width, double height)
    {
        public double Width => width;
        public double Height => height;
    }
}
