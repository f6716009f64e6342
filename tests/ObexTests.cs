/*
 * xUnit builds a fresh instance for each fact. The constructor lays out both folders, writes a
 * one-line peers file that points the phone at obex-phone and stores the phone record, and Dispose
 * deletes all of it. Listings arrive through a callback, which List hands to the test thread
 * through a blocking collection. FTP push and pull run in the background, and AwaitTransfer polls
 * until the transfer flag clears.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using static Taldavia.Bluetooth.SDKBT;
using static Taldavia.Bluetooth.Tests.Fixtures;

namespace Taldavia.Bluetooth.Tests
{
    /// <summary>
    /// The phone's storage is the folder obex-phone (a file and a sub-folder); obex-local is
    /// this side's folder.
    /// </summary>
    public class ObexTests : IDisposable
    {
        /// <summary>
        /// The five bytes of notes.txt, compared again after the pull.
        /// </summary>
        private readonly byte[] notes = { 1, 2, 3, 4, 5 };

        public ObexTests()
        {
            // Fields follow address;name;class;rssi;services;folder, so the last field names the
            // phone's folder.
            WritePeers(PhoneAddress + ";Phone;5A020C;-58;1101,1105,1106;obex-phone");
            Directory.CreateDirectory("obex-phone/photos");
            Directory.CreateDirectory("obex-local");
            File.WriteAllBytes("obex-phone/notes.txt", notes);
            File.WriteAllBytes("obex-phone/photos/cat.jpg", new byte[3]);
            BT_DEVICE phone = Device("Téléphone", PhoneAddress);
            GARSAVEL_BT_AddDevice(ref phone);
        }

        public void Dispose()
        {
            GARSAVEL_BT_DeleteDevice("Téléphone");
            Directory.Delete("obex-phone", true);
            Directory.Delete("obex-local", true);
            File.Delete("peers.txt");
        }

        private static BT_FTP_DIRECTORY_RESULT List(string path)
        {
            BlockingCollection<BT_FTP_DIRECTORY_RESULT> delivered = new BlockingCollection<BT_FTP_DIRECTORY_RESULT>();
            // The callback may run later. The collection lets the test wait up to five seconds for
            // one listing and fail on timeout.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_OBEX_FTP_GetDirectory("Téléphone", path, (listing, parameter) => delivered.Add(listing), 0));
            Assert.True(delivered.TryTake(out BT_FTP_DIRECTORY_RESULT result, TimeSpan.FromSeconds(5)));
            return result;
        }

        private static void AwaitTransfer()
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Polls every 20 ms while the transfer reports in progress, and fails once ten seconds
            // have passed.
            while (GARSAVEL_BT_OBEX_FTP_TransferInProgress() == LRDBTERR.LRDBTERR_API_TRANSFER_IN_PROGRESS)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void ObjectPushLandsInTheDevicesFolder()
        {
            byte[] card = { 0x42, 0x45, 0x47, 0x49, 0x4E };
            File.WriteAllBytes("obex-local/carte été.vcf", card);
            // The push copies the named file from obex-local into the phone's folder under the
            // same name, accented characters included. A file missing locally gives the
            // send-failed code.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_OBEX_Push("Téléphone", "obex-local", "carte été.vcf"));
            Assert.Equal(card, File.ReadAllBytes("obex-phone/carte été.vcf"));
            Assert.Equal(LRDBTERR.LRDBTERR_API_SEND_FILE_FAILED, GARSAVEL_BT_OBEX_Push("Téléphone", "obex-local", "missing.vcf"));
        }

        [Fact]
        public void FtpListsTheRoot()
        {
            BT_FTP_DIRECTORY_RESULT root = List("");
            // At the root, the request and the change both succeed, parentDirectory is 0 and two
            // entries are listed: the file, then the folder.
            Assert.Equal((1u, 1u, 0u, 2u), (root.requestCompleted, root.changeDirectorySuccess, root.parentDirectory, root.numberDirectoryEntries));
            Assert.Equal("/", root.directoryName.TrimEnd('\0'));
            BT_FTP_DIRECTORY_ENTRY file = root.FTPDirectoryEntries[0];
            // NameLength 9 is the character count of notes.txt, and FileSize 5 matches the notes
            // bytes. DirectoryEntry is 0 for the file and 1 for the folder.
            Assert.Equal(("notes.txt", 0u, 9u, 5u), (file.Name.TrimEnd('\0'), file.DirectoryEntry, file.NameLength, file.FileSize));
            Assert.Equal(("photos", 1u), (root.FTPDirectoryEntries[1].Name.TrimEnd('\0'), root.FTPDirectoryEntries[1].DirectoryEntry));
        }

        [Fact]
        public void FtpGoesIntoASubFolderUpAndBackToTheRoot()
        {
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_OBEX_FTP_SetDirectory("Téléphone", "photos"));
            // A null path is sent as an empty one: the current folder.
            BT_FTP_DIRECTORY_RESULT photos = List(null);
            // Inside photos the name becomes /photos, parentDirectory is 1, and only cat.jpg is
            // listed.
            Assert.Equal(("/photos", 1u, 1u), (photos.directoryName.TrimEnd('\0'), photos.parentDirectory, photos.numberDirectoryEntries));
            Assert.Equal("cat.jpg", photos.FTPDirectoryEntries[0].Name.TrimEnd('\0'));

            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_OBEX_FTP_SetDirectory("Téléphone", ".."));
            Assert.Equal("/", List("").directoryName.TrimEnd('\0'));
            GARSAVEL_BT_OBEX_FTP_SetDirectory("Téléphone", "photos");
            // SetRootDirectory from photos returns to the two-entry root in one call.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_OBEX_FTP_SetRootDirectory("Téléphone"));
            Assert.Equal(2u, List("").numberDirectoryEntries);

            // An unknown folder fails with the same code whether the call changes into it or lists
            // it.
            Assert.Equal(LRDBTERR.LRDBTERR_API_SET_DIRECTORY_FAILED, GARSAVEL_BT_OBEX_FTP_SetDirectory("Téléphone", "missing"));
            Assert.Equal(LRDBTERR.LRDBTERR_API_SET_DIRECTORY_FAILED, GARSAVEL_BT_OBEX_FTP_GetDirectory("Téléphone", "missing", (listing, parameter) => { }, 0));
        }

        [Fact]
        public void FtpPushesAndPullsFiles()
        {
            // 64 KiB from a fixed seed gives a reproducible payload, and the next two checks
            // expect it to still be in transfer.
            byte[] data = new byte[64 * 1024];
            new Random(5).NextBytes(data);
            File.WriteAllBytes("obex-local/données.bin", data);
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_OBEX_FTP_Push("Téléphone", "obex-local", "données.bin"));
            // While the push runs, the flag reports in progress and a pull is refused with that
            // same code.
            Assert.Equal(LRDBTERR.LRDBTERR_API_TRANSFER_IN_PROGRESS, GARSAVEL_BT_OBEX_FTP_TransferInProgress());
            Assert.Equal(LRDBTERR.LRDBTERR_API_TRANSFER_IN_PROGRESS, GARSAVEL_BT_OBEX_FTP_Pull("Téléphone", "obex-local", "notes.txt", 5));
            AwaitTransfer();
            Assert.Equal(data, File.ReadAllBytes("obex-phone/données.bin"));

            // Once idle, the pull copies notes.txt from the phone into obex-local. A missing
            // remote file gives the get-file-failed code.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_OBEX_FTP_Pull("Téléphone", "obex-local", "notes.txt", 5));
            AwaitTransfer();
            Assert.Equal(notes, File.ReadAllBytes("obex-local/notes.txt"));
            Assert.Equal(LRDBTERR.LRDBTERR_API_GET_FILE_FAILED, GARSAVEL_BT_OBEX_FTP_Pull("Téléphone", "obex-local", "missing.txt", 0));
        }
    }
}
