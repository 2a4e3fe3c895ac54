/*
 * Downloads a vendor installer into a known user folder. It first tries a link scraped from the
 * official page and falls back to a JSON manifest on a mirror. DownloadAsync fetches the page
 * through Get and ReadSmall, picks the newest matching link with FromOfficialPage, and hands the
 * release to Fetch. If that fails with a network, timeout or data error, it reads the manifest,
 * validates it with FromMirror against the version the page reported, and calls Fetch again. Fetch
 * reuses a matching existing copy, or streams to a partial file, checks PE headers and SHA-256,
 * writes a Zone.Identifier stream, and moves the file into place.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace UsbFriends {
  internal static class SigmaDownload {
    private static readonly Uri OfficialPage = new Uri("https://sigmakey.com/en/downloads/software/");
    private static readonly Uri MirrorManifest = new Uri("https://mirror.example/program-files/latest/sigma-plus.json");
    /// <summary>
    /// Pinned release: links and manifests below this version are rejected, and any release with
    /// exactly this version must carry the pinned size and hash.
    /// </summary>
    private static readonly Version KnownVersion = new Version(1, 2, 0, 0);
    private const long KnownSize = 125028089L;
    private const string KnownHash = "652BAD2B2A1E7CDD42DBCE5D818D4188FD1EFF393D75E627F569D85797EBE3F8";
    /// <summary>
    /// Hard cap of 512 MiB on any installer body, whatever the server or manifest declares.
    /// </summary>
    private const int MaxBytes = 512 * 1024 * 1024;
    private static readonly Regex FilePath = new Regex(@"\A/nfs/content/[0-9]+/file/sigmaplus-software-setup-v(?<v>[0-9]{1,3}(?:\.[0-9]{1,3}){3})\.exe\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only quoted href values of up to 512 characters with no quotes or angle brackets are
    /// captured; unquoted attributes are ignored.
    /// </summary>
    private static readonly Regex Links = new Regex(@"\bhref\s*=\s*[""'](?<url>[^""'<>]{1,512})[""']", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    [DataContract]
    internal sealed class Release {
      [DataMember(Name = "version")] public string VersionText { get; set; }
      [DataMember(Name = "url")] public string Url { get; set; }
      [DataMember(Name = "size")] public long Size { get; set; }
      [DataMember(Name = "sha256")] public string Hash { get; set; }
      [DataMember(Name = "checkedAt")] public string CheckedAt { get; set; }
      /// <summary>
      /// Nullable so a manifest without a schema is accepted; when present, FromMirror accepts only
      /// 1.
      /// </summary>
      [DataMember(Name = "schema")] public int? Schema { get; set; }

      public Version Version { get { return new Version(VersionText); } }
      public string Filename { get { return "sigmaplus-software-setup-v" + VersionText + ".exe"; } }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security,
      uint mode, uint flags, IntPtr template);

    private static string DownloadsFolder() {
      // The buffer returned by the shell call is freed in the finally block even when the HRESULT
      // makes ThrowExceptionForHR throw.
      Guid id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
      IntPtr raw;
      int result = SHGetKnownFolderPath(ref id, 0x8000, IntPtr.Zero, out raw);
      try {
        Marshal.ThrowExceptionForHR(result);
        return Marshal.PtrToStringUni(raw);
      } finally {
        Marshal.FreeCoTaskMem(raw);
      }
    }

    /// <summary>
    /// Requires https on port 443, an exact case-insensitive host match via IdnHost, and no user
    /// info, query or fragment; for example, a link ending in ?x=1 is rejected.
    /// </summary>
    private static bool SafeAddress(Uri uri, string host) {
      return uri != null && uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 &&
             string.Equals(uri.IdnHost, host, StringComparison.OrdinalIgnoreCase) &&
             uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 && uri.Query.Length == 0;
    }

    private static bool Official(Uri uri) { return SafeAddress(uri, "sigmakey.com") || SafeAddress(uri, "www.sigmakey.com"); }

    internal static Release FromOfficialPage(string html) {
      Release selected = null;
      foreach (Match link in Links.Matches(html)) {
        Uri url;
        // Each href is HTML-decoded, so entities like &amp; become literal characters, then
        // resolved relative to the page so that relative links work, and kept only if it lands on
        // an official host.
        if (!Uri.TryCreate(OfficialPage, WebUtility.HtmlDecode(link.Groups["url"].Value), out url) || !Official(url)) continue;
        Match file = FilePath.Match(url.AbsolutePath);
        if (!file.Success) continue;
        Release candidate = new Release { VersionText = file.Groups["v"].Value, Url = url.AbsoluteUri };
        if (candidate.Version < KnownVersion || (selected != null && candidate.Version <= selected.Version)) continue;
        // Only the pinned version gets a size and hash. A newer release keeps Size 0 and a null
        // Hash, so Fetch relies on Content-Length, skips the hash comparison and skips reuse of
        // existing files.
        if (candidate.Version == KnownVersion) { candidate.Size = KnownSize; candidate.Hash = KnownHash; }
        selected = candidate;
      }
      if (selected == null) throw new InvalidDataException("На официальном сайте не найдена ссылка на установщик Sigma Plus.");
      return selected;
    }

    /// <summary>
    /// minimum is the version the official page reported when it could be parsed, otherwise the
    /// pinned version, so the mirror cannot offer anything older.
    /// </summary>
    internal static Release FromMirror(byte[] json, DateTimeOffset now, Version minimum) {
      Release release;
      using (MemoryStream input = new MemoryStream(json)) {
        release = (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(input);
      }
      DateTimeOffset checkedAt;
      // checkedAt must be written in UTC and lie between 48 hours before now and 5 minutes after
      // it; with now at 12:00 UTC, 11:59 two days earlier is rejected.
      if (release == null || (release.Schema != null && release.Schema != 1) ||
          !Regex.IsMatch(release.VersionText ?? "", @"\A[0-9]{1,3}(?:\.[0-9]{1,3}){3}\z") || release.Version < minimum ||
          !Regex.IsMatch(release.Hash ?? "", @"\A[0-9a-fA-F]{64}\z") || release.Size < 65536 || release.Size > MaxBytes ||
          !Regex.IsMatch(release.CheckedAt ?? "", @"(?:Z|\+00:00)\z") ||
          !DateTimeOffset.TryParse(release.CheckedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out checkedAt) ||
          checkedAt < now.AddHours(-48) || checkedAt > now.AddMinutes(5)) throw new InvalidDataException("Сведения о резервной копии Sigma Plus устарели или повреждены.");
      // The URL must be exactly the mirror file path built from the lowercased hash and file name,
      // so the manifest cannot point anywhere else.
      string expectedUrl = "https://mirror.example/program-files/files/" + release.Hash.ToLowerInvariant() + "-" + release.Filename;
      if (release.Url != expectedUrl || (release.Version == KnownVersion && (release.Size != KnownSize || !string.Equals(release.Hash, KnownHash, StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException("Адрес или контрольная сумма резервной копии Sigma Plus не совпадают.");
      return release;
    }

    /// <summary>
    /// Two timers abort the request: the overall timeout on source, and a 45-second idle timer that
    /// pulse restarts before each request, after headers, and on every chunk consume reports.
    /// </summary>
    private static async Task<T> Get<T>(Uri url, Func<Uri, bool> allowed, TimeSpan timeout, CancellationToken cancel, Func<HttpWebResponse, CancellationToken, Action, Task<T>> consume) {
      using (CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancel))
      using (CancellationTokenSource idle = new CancellationTokenSource()) {
        source.CancelAfter(timeout);
        Action pulse = () => idle.CancelAfter(TimeSpan.FromSeconds(45));
        try {
          // At most five requests (four redirects), and every target, including each Location,
          // must pass allowed before it is requested.
          for (int redirect = 0; redirect <= 4; redirect++) {
            if (!allowed(url)) throw new InvalidDataException("Сервер вернул непредусмотренный адрес загрузки.");
            HttpWebRequest request = WebRequest.CreateHttp(url);
            request.AllowAutoRedirect = false;
            request.UserAgent = "UsbFriends/1.5";
            pulse();
            using (idle.Token.Register(request.Abort))
            using (source.Token.Register(request.Abort)) {
              using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false)) {
                pulse();
                if (response.StatusCode == HttpStatusCode.OK)
                  return await consume(response, source.Token, pulse).ConfigureAwait(false);
                int status = (int)response.StatusCode;
                // Any status other than 200 or a listed redirect, or a missing or unparsable
                // Location, leaves the loop and ends in InvalidDataException.
                if ((status != 301 && status != 302 && status != 303 && status != 307 && status != 308) || !Uri.TryCreate(url, response.Headers["Location"], out url)) break;
              }
            }
          }
          throw new InvalidDataException("Сервер не предоставил файл по разрешённому адресу.");
        } catch (Exception) {
          cancel.ThrowIfCancellationRequested();
          if (source.IsCancellationRequested || idle.IsCancellationRequested) throw new TimeoutException("Сервер загрузки не ответил вовремя.");
          throw;
        }
      }
    }

    private static async Task<byte[]> ReadSmall(HttpWebResponse response, int maximum, CancellationToken token) {
      // A declared length over the limit fails early; an unknown length (-1) passes, and the
      // running total below still enforces the limit.
      if (response.ContentLength > maximum) throw new InvalidDataException("Слишком большой ответ сервера.");
      using (Stream input = response.GetResponseStream())
      using (MemoryStream output = new MemoryStream()) {
        byte[] buffer = new byte[8192];
        int count;
        try {
          while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) {
            if (output.Length + count > maximum) throw new InvalidDataException("Слишком большой ответ сервера.");
            output.Write(buffer, 0, count);
          }
        } catch (IOException ex) { throw new WebException("Сервер прервал загрузку списка версий.", ex); }
        return output.ToArray();
      }
    }

    internal static async Task<string> DownloadAsync(Action<string> status, CancellationToken cancel) {
      string directory = DownloadsFolder();
      Version minimum = KnownVersion;
      try {
        // Only the exact page path on an official host is allowed, so a redirect to any other page
        // is refused.
        byte[] officialBytes = await Get(OfficialPage, u => Official(u) && u.AbsolutePath == OfficialPage.AbsolutePath,
          TimeSpan.FromSeconds(20), cancel, (r, t, pulse) => ReadSmall(r, 2 * 1024 * 1024, t)).ConfigureAwait(false);
        Release official = FromOfficialPage(Encoding.UTF8.GetString(officialBytes));
        // Raised before Fetch so that, if downloading this version fails, the mirror must offer at
        // least the same version.
        minimum = official.Version;
        return await Fetch(official, directory, status, cancel).ConfigureAwait(false);
      } catch (Exception ex) {
        // Other exceptions, such as local IO errors, propagate without trying the mirror.
        if (!NetworkOrInvalidFile(ex)) throw;
        cancel.ThrowIfCancellationRequested();
        status("Проверяем резервную копию Sigma Plus…");
      }
      try {
        byte[] bytes = await Get(MirrorManifest, u => u.AbsoluteUri == MirrorManifest.AbsoluteUri, TimeSpan.FromSeconds(15),
          cancel, (r, t, pulse) => ReadSmall(r, 8192, t)).ConfigureAwait(false);
        Release release = FromMirror(bytes, DateTimeOffset.UtcNow, minimum);
        return await Fetch(release, directory, status, cancel).ConfigureAwait(false);
      } catch (Exception ex) {
        // Malformed manifest JSON raises SerializationException and is reported like a network
        // failure, pointing the user to the official page.
        if (!NetworkOrInvalidFile(ex) && !(ex is SerializationException)) throw;
        throw new IOException("Проверьте соединение с интернетом и повторите загрузку. Официальная страница — " + OfficialPage, ex);
      }
    }

    private static bool NetworkOrInvalidFile(Exception ex) {
      return ex is WebException || ex is InvalidDataException || ex is TimeoutException;
    }

    private static async Task<string> Fetch(Release file, string directory, Action<string> status, CancellationToken cancel) {
      // Reuse is tried only when a hash is known. The scan goes through name, name (1) and so on,
      // stopping at the first name that does not exist.
      if (file.Hash != null) for (int copy = 0; copy < 100; copy++) {
        cancel.ThrowIfCancellationRequested();
        string existing = Destination(directory, file.Filename, copy);
        if (!File.Exists(existing) && !Directory.Exists(existing)) break;
        if (MatchesExisting(existing, file.Size, file.Hash)) return existing;
      }
      Uri original = new Uri(file.Url);
      string temporary = Path.Combine(directory, ".usb-friends-" + Guid.NewGuid().ToString("N") + ".partial");
      bool created = false;
      try {
        // An official URL may be redirected to any official host as long as the path stays the
        // same, ignoring case; a mirror URL must stay exact.
        string digest = await Get(original, u => Official(original) ?
            Official(u) && u.AbsolutePath.Equals(original.AbsolutePath, StringComparison.OrdinalIgnoreCase) : u.AbsoluteUri == original.AbsoluteUri,
          TimeSpan.FromHours(2), cancel, async (r, t, received) => {
          // Without a published size, the server's Content-Length is used; if that is also unknown
          // (-1), only MaxBytes limits the body and progress is shown in megabytes.
          long expected = file.Size == 0 ? r.ContentLength : file.Size;
          if (r.ContentLength > MaxBytes || (r.ContentLength >= 0 && file.Size > 0 && r.ContentLength != file.Size)) throw new InvalidDataException("Размер установщика не совпадает с опубликованным.");
          // CreateNew refuses to overwrite. created is set only after creation, so the finally
          // block deletes only a file this call made.
          using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, true)) {
            created = true;
            using (Stream input = r.GetResponseStream()) {
              byte[] buffer = new byte[65536];
              int count;
              int lastReported = -1;
              Stopwatch progress = Stopwatch.StartNew();
              status("Скачиваем Sigma Plus " + file.VersionText + "…");
              while (true) {
                try { count = await input.ReadAsync(buffer, 0, buffer.Length, t).ConfigureAwait(false); }
                catch (IOException ex) { throw new WebException("Загрузка установщика прервана.", ex); }
                if (count == 0) break;
                received();
                if (output.Position + count > MaxBytes || (expected >= 0 && output.Position + count > expected)) throw new InvalidDataException("Размер ответа превышает ожидаемый размер установщика.");
                await output.WriteAsync(buffer, 0, count, t).ConfigureAwait(false);
                // For example, 30 MiB written of an expected 120 MiB reports 25%.
                int current = expected > 0 ? (int)(output.Position * 100 / expected) : (int)(output.Position / (1024 * 1024));
                // Progress is reported only when the number changes and at least 500 ms have
                // passed since the last report.
                if (current != lastReported && progress.ElapsedMilliseconds >= 500) {
                  status("Скачиваем Sigma Plus " + file.VersionText + " · " + current + (expected > 0 ? "%" : " МБ"));
                  lastReported = current;
                  progress.Restart();
                }
              }
            }
            // The reader in IsWindowsInstaller leaves the stream open, so the position can be
            // reset for hashing below.
            if ((expected >= 0 && output.Length != expected) || !IsWindowsInstaller(output))
              throw new InvalidDataException("Загружен неполный файл или файл другого формата.");
            status("Проверяем установщик Sigma Plus…");
            output.Position = 0;
            string computed = Digest(output);
            if (file.Hash != null && !string.Equals(computed, file.Hash, StringComparison.OrdinalIgnoreCase))
              throw new InvalidDataException("Контрольная сумма установщика не совпадает с опубликованной.");
            return computed;
          }
        }).ConfigureAwait(false);
        cancel.ThrowIfCancellationRequested();
        // The temporary file sits in the same folder, so Publish's move is a rename and the zone
        // stream written here travels with it.
        MarkDownloaded(temporary);
        return Publish(temporary, directory, file.Filename, digest, cancel);
      } finally { if (created) File.Delete(temporary); }
    }

    /// <summary>
    /// Accepts only a PE image of at least 64 KiB: MZ and PE signatures, x86 with PE32 or x64 with
    /// PE32+, 1 to 96 sections, an optional header of at least 70 bytes, a section table of 40
    /// bytes per section inside the file, and the executable-image flag set with the DLL flag
    /// clear.
    /// </summary>
    internal static bool IsWindowsInstaller(Stream data) {
      if (data.Length < 65536) return false;
      using (BinaryReader input = new BinaryReader(data, Encoding.ASCII, true)) {
        data.Position = 0;
        if (input.ReadUInt16() != 0x5a4d) return false;
        data.Position = 60;
        int header = input.ReadInt32();
        // Keeping the header offset at least 96 bytes before the end guarantees the fixed-size
        // reads that follow stay inside the file.
        if (header < 64 || header > data.Length - 96) return false;
        data.Position = header;
        if (input.ReadUInt32() != 0x00004550) return false;
        int machine = input.ReadUInt16(), sections = input.ReadUInt16();
        data.Position = header + 20;
        int optional = input.ReadUInt16(), characteristics = input.ReadUInt16();
        int magic = input.ReadUInt16();
        return ((machine == 0x14c && magic == 0x10b) || (machine == 0x8664 && magic == 0x20b)) &&
          sections > 0 && sections <= 96 && optional >= 70 && header + 24 + optional + 40L * sections <= data.Length &&
          (characteristics & 0x2002) == 0x2;
      }
    }

    private static string Digest(Stream data) {
      // Produces uppercase hex without dashes; every comparison with it ignores case.
      using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    private static void MarkDownloaded(string path) {
      const uint genericWrite = 0x40000000, create = 2;
      // Writes the alternate data stream with no sharing; an invalid handle becomes an IOException
      // that aborts publishing.
      using (SafeFileHandle stream = CreateFileW(path + ":Zone.Identifier", genericWrite, 0, IntPtr.Zero, create, 0, IntPtr.Zero)) {
        if (stream.IsInvalid) throw new IOException("Не удалось сохранить метку Интернета Windows в папке загрузок.");
        using (FileStream output = new FileStream(stream, FileAccess.Write)) {
          byte[] text = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
          output.Write(text, 0, text.Length);
        }
      }
    }

    /// <summary>
    /// Returns false when the stream is missing or larger than 8 KiB. Otherwise it needs a line
    /// ZoneId=3 or ZoneId=4, matched per line and ignoring case.
    /// </summary>
    private static bool HasInternetMark(string path) {
      const uint read = 0x80000000, share = 1, openExisting = 3;
      using (SafeFileHandle stream = CreateFileW(path + ":Zone.Identifier", read, share, IntPtr.Zero, openExisting, 0, IntPtr.Zero)) {
        if (stream.IsInvalid) return false;
        using (FileStream input = new FileStream(stream, FileAccess.Read)) {
          if (input.Length > 8192) return false;
          using (StreamReader reader = new StreamReader(input)) return Regex.IsMatch(reader.ReadToEnd(), @"(?im)^ZoneId=[34]\r?$");
        }
      }
    }

    private static string Destination(string directory, string name, int copy) {
      // Copies always get an .exe extension; copy 2 of setup.exe becomes setup (2).exe.
      return Path.Combine(directory, copy == 0 ? name : Path.GetFileNameWithoutExtension(name) + " (" + copy + ").exe");
    }

    private static bool MatchesExisting(string path, long length, string digest) {
      try {
        FileInfo info = new FileInfo(path);
        // Reparse points, size mismatches and files without an internet zone mark are rejected
        // before the hash is computed; IO and access errors count as no match.
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length != length || !HasInternetMark(path)) return false;
        using (FileStream input = File.OpenRead(path)) return string.Equals(Digest(input), digest, StringComparison.OrdinalIgnoreCase);
      } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    private static string Publish(string temporary, string directory, string name, string digest, CancellationToken cancel) {
      long expected = new FileInfo(temporary).Length;
      for (int copy = 0; copy < 100; copy++) {
        cancel.ThrowIfCancellationRequested();
        string destination = Destination(directory, name, copy);
        // A move onto an existing name throws IOException. If nothing exists there, the error is
        // real and rethrown; otherwise an identical file already there is returned and the
        // temporary copy is left for Fetch to delete.
        try { File.Move(temporary, destination); return destination; }
        catch (IOException) { if (!File.Exists(destination) && !Directory.Exists(destination)) throw; }
        if (MatchesExisting(destination, expected, digest)) return destination;
      }
      throw new IOException("В папке загрузок слишком много одноимённых файлов.");
    }
  }
}
