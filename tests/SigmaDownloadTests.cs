/*
 * Tests the installer sources. The official page parser must pick the highest-versioned link on
 * the official site and attach the hash and size it knows for that version. The mirror manifest
 * reader must refuse stale, mismatched or unknown-schema manifests. The image check must accept
 * only a full-size 32-bit Windows executable.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace UsbFriends
{
    public class SigmaDownloadTests
    {
        private const string KnownHash = "652BAD2B2A1E7CDD42DBCE5D818D4188FD1EFF393D75E627F569D85797EBE3F8";

        [Fact]
        public void TakesTheHighestOfficialInstaller()
        {
            SigmaDownload.Release known = SigmaDownload.FromOfficialPage("<a href=\"/nfs/content/7/file/sigmaplus-software-setup-v1.2.0.0.exe\">");
            Assert.Equal(KnownHash, known.Hash);
            Assert.Equal(125028089L, known.Size);
            SigmaDownload.Release newest = SigmaDownload.FromOfficialPage(
                "<a href='https://sigmakey.com/nfs/content/1/file/sigmaplus-software-setup-v1.1.0.0.exe'>" +
                "<a href=\"https://www.sigmakey.com/nfs/content/9/file/sigmaplus-software-setup-v1.3.0.0.exe\">" +
                "<a href=\"/nfs/content/8/file/sigmaplus-software-setup-v1.2.0.0.exe\">" +
                "<a href=\"https://sigmakey.example/nfs/content/9/file/sigmaplus-software-setup-v9.0.0.0.exe\">" +
                "<a href=\"http://sigmakey.com/nfs/content/9/file/sigmaplus-software-setup-v9.0.0.0.exe\">" +
                "<a href=\"/downloads/sigmaplus-software-setup-v9.0.0.0.exe\">");
            Assert.Equal(new Version(1, 3, 0, 0), newest.Version);
            Assert.Equal("https://www.sigmakey.com/nfs/content/9/file/sigmaplus-software-setup-v1.3.0.0.exe", newest.Url);
            // A version without a known hash gets no hash and size 0.
            Assert.Null(newest.Hash);
            Assert.Equal(0, newest.Size);
            // A page with no qualifying link is refused instead of returning nothing.
            Assert.Throws<InvalidDataException>(() => SigmaDownload.FromOfficialPage("<p>Sigma Plus</p>"));
        }

        [Fact]
        public void ChecksTheMirrorManifest()
        {
            DateTimeOffset now = new DateTimeOffset(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
            // The file name carries the lowercase hash followed by the installer name.
            string url = "https://mirror.example/program-files/files/" + KnownHash.ToLowerInvariant() + "-sigmaplus-software-setup-v1.2.0.0.exe";
            Func<string, string, int, byte[]> manifest = (address, checkedAt, schema) => Encoding.UTF8.GetBytes(
                "{\"version\":\"1.2.0.0\",\"url\":\"" + address + "\",\"size\":125028089,\"sha256\":\"" + KnownHash +
                "\",\"checkedAt\":\"" + checkedAt + "\",\"schema\":" + schema + "}");
            // The minimum equals the manifest's version, so an equal version passes.
            Version minimum = new Version(1, 2, 0, 0);

            // Checked two hours before now: accepted.
            Assert.Equal(url, SigmaDownload.FromMirror(manifest(url, "2026-12-15T10:00:00Z", 1), now, minimum).Url);
            // Checked 49 hours before now: refused, so the age limit lies between 2 and 49 hours.
            Assert.Throws<InvalidDataException>(() => SigmaDownload.FromMirror(manifest(url, "2026-12-13T11:00:00Z", 1), now, minimum));
            // The version in the URL's file name differs from the manifest version, so the
            // manifest is refused.
            Assert.Throws<InvalidDataException>(() => SigmaDownload.FromMirror(manifest(url.Replace("v1.2.0.0", "v1.2.0.1"), "2026-12-15T10:00:00Z", 1), now, minimum));
            // The hash in the URL must be lowercase and equal to the manifest hash.
            Assert.Throws<InvalidDataException>(() => SigmaDownload.FromMirror(manifest(url.Replace("652bad", "652BAD"), "2026-12-15T10:00:00Z", 1), now, minimum));
            // An unknown schema number is refused.
            Assert.Throws<InvalidDataException>(() => SigmaDownload.FromMirror(manifest(url, "2026-12-15T10:00:00Z", 2), now, minimum));
        }

        [Fact]
        public void AcceptsOnlyAWholeWindowsProgram()
        {
            // A 64 KiB image: "MZ", the PE header at 128, i386 with one section, a 224-byte
            // optional header, executable characteristics and the PE32 magic.
            Func<int, int, int, bool> check = (length, characteristics, magic) =>
            {
                byte[] image = new byte[length];
                image[0] = (byte)'M'; image[1] = (byte)'Z';
                // Offset 60 holds the PE header offset, set here to 128.
                BitConverter.GetBytes(128).CopyTo(image, 60);
                Encoding.ASCII.GetBytes("PE\0\0").CopyTo(image, 128);
                BitConverter.GetBytes((ushort)0x14c).CopyTo(image, 132);
                BitConverter.GetBytes((ushort)1).CopyTo(image, 134);
                BitConverter.GetBytes((ushort)224).CopyTo(image, 148);
                BitConverter.GetBytes((ushort)characteristics).CopyTo(image, 150);
                BitConverter.GetBytes((ushort)magic).CopyTo(image, 152);
                return SigmaDownload.IsWindowsInstaller(new MemoryStream(image));
            };
            // Characteristics 0x0102 mark an executable image for a 32-bit machine; 0x10b is the
            // PE32 magic.
            Assert.True(check(65536, 0x0102, 0x10b));
            // Adding 0x2000, the DLL flag, makes it refused.
            Assert.False(check(65536, 0x2102, 0x10b));
            // 0x20b is the PE32+ (64-bit) magic, which is refused.
            Assert.False(check(65536, 0x0102, 0x20b));
            // One byte under 64 KiB is refused, so 65536 bytes is the minimum.
            Assert.False(check(65535, 0x0102, 0x10b));
        }
    }
}
