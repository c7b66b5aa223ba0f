/*
 * Fetches the voice-pack catalogue and installs one offered pack. CatalogAsync keeps the last
 * catalogue with its fetch time and ETag in _catalog. It serves that copy while young enough,
 * otherwise asks again conditionally, and falls back to the kept copy on network or parse
 * failures. InstallAsync claims the single install slot under _gate. It then downloads into a
 * .partial file, verifies the hash, renames, unpacks and applies the cast, publishing a progress
 * state at each step. Any failure ends as a Failed or Cancelled progress and a false result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Quavefen.Core.Diagnostics;
using Quavefen.Tts.Models;

namespace Quavefen.Runtime.Packs;

public sealed partial class VoicePackService
{
    /// <summary>
    /// The catalogue from the URL in the settings, kept for <see cref="CatalogLifetime"/>; asked
    /// again with its ETag, so an unchanged catalogue costs no download. Null when it can't be had
    /// and none is kept.
    /// </summary>
    public async Task<VoicePackCatalog?> CatalogAsync(bool force, CancellationToken ct)
    {
        // The field is read once, so a concurrent refresh cannot change the copy this call works
        // with.
        var cached = _catalog;
        // With a one-hour lifetime, for example, a catalogue fetched 20 minutes ago is returned
        // without any request; force skips this shortcut.
        if (!force && cached is { } c && DateTime.UtcNow - c.At < CatalogLifetime) return c.Catalog;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _settings.Current.VoicePackCatalogUrl);
            // A conditional request is made only when an ETag was kept; an empty string stands for
            // "the server sent none".
            if (cached is { Etag.Length: > 0 } known) request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Parse(known.Etag));
            using var response = await _http.SendAsync(request, ct);
            // A 304 with a kept copy restarts its lifetime. A 304 without one falls through to
            // EnsureSuccessStatusCode, which throws because 304 is outside 2xx, so the method
            // returns null.
            if (response.StatusCode == HttpStatusCode.NotModified && cached is { } same)
            {
                _catalog = (DateTime.UtcNow, same.Catalog, same.Etag);
                return same.Catalog;
            }
            response.EnsureSuccessStatusCode();
            // A body of JSON null is treated as a parse error, not as an empty catalogue.
            var catalog = await JsonSerializer.DeserializeAsync<VoicePackCatalog>(await response.Content.ReadAsStreamAsync(ct), Json, ct)
                          ?? throw new JsonException("empty catalogue");
            // When the response has no ETag, an empty string is stored, so the next request goes
            // out unconditionally.
            _catalog = (DateTime.UtcNow, catalog, response.Headers.ETag?.ToString() ?? "");
            return catalog;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or IOException or UriFormatException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Because the && applies to the whole pattern test, all of these are caught only when
            // the caller's token was not cancelled. A real cancellation propagates; a timeout's
            // TaskCanceledException lands here. The message is redacted before tracing, and the
            // kept copy is returned even when stale.
            _trace.Add(TraceStage.VoicePack, 0, "voicepacks", detail: "catalogue not available: " + Redactor.Text(e.Message));
            return cached?.Catalog;
        }
    }

    /// <summary>
    /// Downloads the offered pack (resuming a partial download), checks its SHA-256, unpacks and
    /// checks it, and applies its cast. False when it failed or was cancelled; the progress says why.
    /// </summary>
    public async Task<bool> InstallAsync(VoicePackOffer offer)
    {
        // Stored in _install while the install runs; the finally clears the field only if it still
        // holds this source.
        CancellationTokenSource cts;
        lock (_gate)
        {
            // One install at a time: the call is refused while another runs or while the published
            // progress says Installing.
            if (IsInstalling || Current?.State == VoicePackState.Installing) return false;
            _install = cts = new CancellationTokenSource();
            // The first Downloading progress goes out while the claim is still held.
            Publish(new VoicePackProgress(offer.Game, offer.Id, VoicePackState.Downloading, 0, "Sprachpaket wird geladen"));
        }
        var ct = cts.Token;
        Directory.CreateDirectory(_downloads);
        // The file name comes from the pack id and version, so a different version never reuses
        // another version's download.
        var file = Path.Combine(_downloads, $"{offer.Id}-v{offer.Version}.vxpack");
        try
        {
            // CheckSpace is asked for three times the pack size before anything is downloaded.
            CheckSpace(offer.Bytes * 3);
            // Data goes to the .partial file. Progress is done/Bytes: 50 MiB of 200 MiB gives
            // 0.25, shown as "50 von 200 MB" after dividing by 1,048,576. A size of 0 reports 0
            // instead of dividing by zero.
            await PinnedModelStore.DownloadAsync(_http, Resolve(offer.Url), offer.Bytes, file + ".partial",
                done => Publish(new VoicePackProgress(offer.Game, offer.Id, VoicePackState.Downloading,
                    offer.Bytes > 0 ? (double)done / offer.Bytes : 0, $"Sprachpaket wird geladen ({done / 1048576.0:N0} von {offer.Bytes / 1048576.0:N0} MB)")), ct);

            Publish(new VoicePackProgress(offer.Game, offer.Id, VoicePackState.Verifying, 1, "Sprachpaket wird geprüft"));
            // The expected hash is lower-cased before comparing. A mismatch deletes the partial
            // file so the next attempt starts over, and the throw lands in the Failed branch.
            if (await ModelInstaller.Sha256Async(file + ".partial", ct) != offer.Sha256.ToLowerInvariant())
            {
                File.Delete(file + ".partial");
                throw new InvalidDataException("Prüfsumme stimmt nicht – das Paket ist beschädigt");
            }
            // The .partial suffix is dropped only after the hash matched. overwrite replaces a
            // leftover file of the same name.
            File.Move(file + ".partial", file, overwrite: true);

            Publish(new VoicePackProgress(offer.Game, offer.Id, VoicePackState.Installing, 1, "Sprachpaket wird eingerichtet"));
            // Unpacking runs on a pool thread with the same token, so cancelling there also ends
            // in the Cancelled branch.
            var manifest = await Task.Run(() => Unpack(file, offer, ct), ct);
            ApplyCast(offer.Game, manifest);
            // The archive is deleted only after its cast is applied; removing the offer takes it
            // out of the ones still shown.
            File.Delete(file);
            lock (_gate) _offers.Remove(offer.Game);
            _trace.Add(TraceStage.VoicePack, 0, "voicepacks", manifest.Lines.Count, $"voice pack installed: {offer.Id} v{offer.Version}");
            Publish(new VoicePackProgress(offer.Game, offer.Id, VoicePackState.Ready, 1, $"Sprachpaket „{manifest.Name}“ installiert"));
            PacksChanged?.Invoke(offer.Game);
            return true;
        }
        catch (OperationCanceledException)
        {
            // This path leaves the .partial file in place, which the message relies on to say the
            // download will continue.
            Publish(new VoicePackProgress(offer.Game, offer.Id, VoicePackState.Cancelled, 0, "Download pausiert – er wird beim nächsten Mal fortgesetzt"));
            return false;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or UriFormatException)
        {
            _trace.Add(TraceStage.VoicePack, 0, "voicepacks", detail: $"voice pack {offer.Id} failed: " + Redactor.Text(e.Message));
            Publish(new VoicePackProgress(offer.Game, offer.Id, VoicePackState.Failed, 0, "Sprachpaket nicht installiert", Redactor.Text(e.Message)));
            return false;
        }
        finally
        {
            // The field is cleared only if it still points to this install's source; the source is
            // disposed either way.
            lock (_gate) if (_install == cts) _install = null;
            cts.Dispose();
        }
    }
}
