/*
 * Declares a named, language-bound, cancellable asynchronous recognizer turning captured images
 * into output.
 */
using Quavefen.Platform.Capture;

namespace Quavefen.Platform.Ocr;

public interface IOcrBackend
{
    string Name { get; }
    string Language { get; }
    Task<OcrOutput> RecognizeAsync(CapturedImage image, double scale, CancellationToken ct);
}
