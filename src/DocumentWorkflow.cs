/*
 * Loads ENVI cubes from a header path. It parses the header, finds the matching raw data file,
 * maps the data, and for a document load also renders a preview bitmap. Work that may take a long
 * time runs on the thread pool through Task.Run and watches the caller's cancellation token. On
 * any failure, partly built objects are released before the exception is rethrown. On success,
 * ownership of the loader and preview passes to the caller, who releases them through the result's
 * Dispose or a session's Dispose. The header's result type decides whether the preview is drawn as
 * a classification map or as an RGB composite.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lumetra_workspace
{
    /// <summary>
    /// Input to LoadAsync; DisplaySettings is passed through unchanged to the RGB renderer.
    /// </summary>
    internal sealed class LumetraDocumentLoadRequest
    {
        internal string HeaderPath { get; set; }
        internal DisplaySettings DisplaySettings { get; set; }
    }

    /// <summary>
    /// Output of LoadAsync. It owns Loader and Preview until the caller moves them somewhere else
    /// or calls Dispose.
    /// </summary>
    internal sealed class LumetraDocumentLoadResult
    {
        internal EnviLoader Loader { get; set; }
        internal Bitmap Preview { get; set; }
        internal string HeaderPath { get; set; }
        internal string DataPath { get; set; }
        internal int RedBand { get; set; }
        internal int GreenBand { get; set; }
        internal int BlueBand { get; set; }
        internal LumetraLoadedResultKind ResultKind { get; set; }

        /// <summary>
        /// Nulls each member after releasing it, so a second call does nothing.
        /// </summary>
        internal void Dispose()
        {
            if (Preview != null) Preview.Dispose();
            Preview = null;
            if (Loader != null) Loader.CloseMemoryMap();
            Loader = null;
        }
    }

    internal sealed class LumetraDocumentWorkflow
    {
        /// <summary>
        /// Loads the header and raw data without building a preview, with all the work on the
        /// thread pool. The caller owns the returned loader. If anything throws, including
        /// cancellation, the memory map is closed first and the exception is rethrown unchanged.
        /// </summary>
        internal async Task<EnviLoader> LoadDataAsync(string headerPath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(headerPath)) throw new ArgumentException("ENVI 헤더 경로가 필요합니다.", "headerPath");
            EnviLoader loader = new EnviLoader();
            try
            {
                await Task.Run(() =>
                {
                    // The token is only checked here and by Task.Run before it starts. A
                    // cancellation that arrives while the header or data is being read does not
                    // stop that read.
                    cancellationToken.ThrowIfCancellationRequested();
                    loader.LoadHeader(headerPath);
                    string rawPath = ResolveRawDataPath(headerPath, loader);
                    if (!File.Exists(rawPath)) throw new FileNotFoundException("동일한 이름의 원시 데이터 파일을 찾을 수 없습니다.", rawPath);
                    loader.LoadRawData(rawPath);
                }, cancellationToken);
                // Ownership passes to the caller from here on; the catch below only covers
                // failures that happen before this point.
                return loader;
            }
            catch
            {
                loader.CloseMemoryMap();
                throw;
            }
        }

        /// <summary>
        /// Parses the header on the caller's thread, then maps the raw data and renders the preview
        /// as two separate thread-pool steps. The progress reporter and token are passed to the
        /// renderer. It returns a result that owns both the loader and the preview.
        /// </summary>
        internal async Task<LumetraDocumentLoadResult> LoadAsync(LumetraDocumentLoadRequest request, IProgress<int> progress, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrWhiteSpace(request.HeaderPath)) throw new ArgumentException("ENVI 헤더 경로가 필요합니다.", "request");
            EnviLoader loader = new EnviLoader();
            Bitmap preview = null;
            try
            {
                loader.LoadHeader(request.HeaderPath);
                string rawPath = ResolveRawDataPath(request.HeaderPath, loader);
                if (!File.Exists(rawPath)) throw new FileNotFoundException("동일한 이름의 원시 데이터 파일을 찾을 수 없습니다.", rawPath);
                LumetraLoadedResultKind resultKind = DetectResultKind(loader.Header);
                // Only plain cubes (None) get preferred RGB bands. Result files get {0,0,0}: a
                // classification preview ignores the bands, and spectral index or SAM results
                // render band 0 in all three channels.
                int[] bands = resultKind == LumetraLoadedResultKind.None ? GetPreferredRgbBands(loader.Header) : new int[3];
                await Task.Run(() => loader.LoadRawData(rawPath), cancellationToken);
                preview = await Task.Run<Bitmap>(() =>
                    resultKind == LumetraLoadedResultKind.Classification ? loader.RenderClassificationImage(progress, cancellationToken) :
                    loader.RenderRgbImage(bands[0], bands[1], bands[2], progress, request.DisplaySettings, cancellationToken), cancellationToken);
                // Cancellation that arrives after rendering is still honoured: the exception is
                // caught below, and the finished preview is disposed there.
                cancellationToken.ThrowIfCancellationRequested();
                return new LumetraDocumentLoadResult
                {
                    Loader = loader,
                    Preview = preview,
                    HeaderPath = request.HeaderPath,
                    DataPath = rawPath,
                    RedBand = bands[0],
                    GreenBand = bands[1],
                    BlueBand = bands[2],
                    ResultKind = resultKind
                };
            }
            catch
            {
                // The preview is null if the failure came before or during rendering.
                if (preview != null) preview.Dispose();
                loader.CloseMemoryMap();
                throw;
            }
        }

        /// <summary>
        /// Chooses the raw file in this order: the header's data file entry (resolved against the
        /// header's folder when relative, and used only if it exists), then the header path with
        /// each extension in the list. For dir/scan.hdr it tries dir/scan.raw, then dir/scan.dat,
        /// and so on. The last fallback, dir/scan, is returned without an existence check, so
        /// callers test File.Exists themselves.
        /// </summary>
        private static string ResolveRawDataPath(string headerPath, EnviLoader loader)
        {
            if (!string.IsNullOrWhiteSpace(loader.Header.DataFile))
            {
                string candidate = Path.IsPathRooted(loader.Header.DataFile)
                    ? loader.Header.DataFile
                    : Path.Combine(Path.GetDirectoryName(headerPath), loader.Header.DataFile);
                if (File.Exists(candidate)) return candidate;
            }
            // The first extension that exists wins, so the order of this list sets the priority
            // when more than one candidate file is present.
            string[] extensions = new string[] { ".raw", ".dat", ".img", ".spe", ".bin" };
            for (int i = 0; i < extensions.Length; i++)
            {
                string candidate = Path.ChangeExtension(headerPath, extensions[i]);
                if (File.Exists(candidate)) return candidate;
            }
            return Path.Combine(Path.GetDirectoryName(headerPath), Path.GetFileNameWithoutExtension(headerPath));
        }

        private static int[] GetPreferredRgbBands(EnviHeader header)
        {
            return LumetraRgbBandSelector.GetPreferredBands(header);
        }

        /// <summary>
        /// Matches the trimmed result-type text without regard to case. The header's
        /// IsClassification flag is only checked after the explicit types, so an explicit spectral
        /// index or SAM type takes priority over the flag.
        /// </summary>
        private static LumetraLoadedResultKind DetectResultKind(EnviHeader header)
        {
            if (header == null) return LumetraLoadedResultKind.None;
            string type = (header.LumetraResultType ?? string.Empty).Trim();
            if (type.Equals("spectral index", StringComparison.OrdinalIgnoreCase)) return LumetraLoadedResultKind.SpectralIndex;
            if (type.Equals("SAM rule image", StringComparison.OrdinalIgnoreCase)) return LumetraLoadedResultKind.SamRuleImage;
            if (type.Equals("SAM minimum angle", StringComparison.OrdinalIgnoreCase)) return LumetraLoadedResultKind.SamMinimumAngle;
            if (type.Equals("classification", StringComparison.OrdinalIgnoreCase) || header.IsClassification) return LumetraLoadedResultKind.Classification;
            return LumetraLoadedResultKind.None;
        }
    }
}
