/*
 * Static builders give the tests ready-filled device and service structs, with addresses parsed
 * from colon text through the SDK's own converter. A helper rewrites the peers file.
 */
using System.IO;
using static Taldavia.Bluetooth.SDKBT;

namespace Taldavia.Bluetooth.Tests
{
    /// <summary>
    /// Records the tests store, and the peers file that names the stand-in's devices in range.
    /// </summary>
    internal static class Fixtures
    {
        internal const string PhoneAddress = "5C:F3:70:81:22:4B";

        internal static BT_ADDRESS Address(string text)
        {
            BT_ADDRESS address = new BT_ADDRESS();
            // The conversion's status is ignored. The malformed-address fact shows that rejected
            // text leaves the bytes untouched.
            GARSAVEL_BT_StrToBdAddr(text, ref address);
            return address;
        }

        internal static BT_DEVICE Device(string name, string address)
        {
            // autoConnect 1 and class bytes 5A 02 0C are the values the database and adapter facts
            // expect when they read records back.
            return new BT_DEVICE
            {
                deviceName = name,
                deviceAddress = Address(address),
                autoConnect = 1,
                deviceClass = new BT_DEVICE_CLASS { deviceClass0 = 0x5A, deviceClass1 = 0x02, deviceClass2 = 0x0C },
                reserved = ""
            };
        }

        internal static BT_SERVICE Service(string name, BT_SERVICE_TYPE type, uint port)
        {
            return new BT_SERVICE
            {
                serviceName = name,
                serviceType = type,
                portID = port,
                isEnabled = 1,
                filePath = "",
                reserved = new uint[BT_SERVICE_RESERVED]
            };
        }

        /// <summary>The stand-in reads peers.txt in the working directory at each call.</summary>
        internal static void WritePeers(params string[] lines)
        {
            // WriteAllLines overwrites any earlier file, so each call replaces the whole peer
            // list.
            File.WriteAllLines("peers.txt", lines);
        }
    }
}
