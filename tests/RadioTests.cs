/*
 * xUnit facts for inquiry, SDP search, bonding and connection status, run against peers listed in
 * a file that the constructor writes before each fact and Dispose deletes. Inquiry, bonding and
 * status results arrive through callbacks. The callbacks push into blocking collections, so the
 * test thread waits up to five seconds for a result or checks that nothing arrives after a cancel.
 * Stored devices added for a fact are deleted in finally blocks. Expected names, classes, RSSI
 * values and service counts are read straight off the peers lines.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using static Taldavia.Bluetooth.SDKBT;
using static Taldavia.Bluetooth.Tests.Fixtures;

namespace Taldavia.Bluetooth.Tests
{
    public class RadioTests : IDisposable
    {
        /// <summary>
        /// Shared timeout for every result delivered through a callback.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The header line starts with # and is not a peer. Five named peers follow, then 25
        /// generated sensors for n = 6 to 30. Each sensor's last address byte is n + 0x10 in hex,
        /// from 16 up to 2E.
        /// </summary>
        public RadioTests()
        {
            // Thirty devices in range, the most an inquiry delivers.
            WritePeers(new[] {
                "# address;name;class;rssi;services;folder",
                PhoneAddress + ";Phone;5A020C;-58;1101,1105,1106;phone",
                "A4:C1:38:5B:E2:A5;Casque d'écoute;240404;-71;1108;",
                "A4:C1:38:5B:E2:A6;Watch;000704;-64;1101,1105;",
                "A4:C1:38:5B:E2:A7;Keyboard;002540;-40;1124;",
                "A4:C1:38:5B:E2:A8;Printer;040680;-66;1118;" }
                .Concat(Enumerable.Range(6, 25).Select(n => $"A4:C1:38:5B:F1:{n + 0x10:X2};Greenhouse sensor {n} on the north bench;1F0500;-80;1101;"))
                .ToArray());
        }

        public void Dispose()
        {
            File.Delete("peers.txt");
        }

        /// <summary>
        /// Starts one inquiry in the given mode, with 4 as its second argument and 7 as the
        /// callback parameter, then waits for one delivered result.
        /// </summary>
        private static BT_INQUIRY_RESULTS Inquire(BT_INQUIRY_MODE mode)
        {
            BlockingCollection<BT_INQUIRY_RESULTS> delivered = new BlockingCollection<BT_INQUIRY_RESULTS>();
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_InquiryStart(mode, 4, (results, parameter) => delivered.Add(results), 7));
            Assert.True(delivered.TryTake(out BT_INQUIRY_RESULTS found, Wait));
            return found;
        }

        private static BT_BONDING_RESULT AwaitBonding(BlockingCollection<BT_BONDING_RESULT> delivered)
        {
            Assert.True(delivered.TryTake(out BT_BONDING_RESULT result, Wait));
            return result;
        }

        [Fact]
        public void InquiryDeliversThePeersAsTheModeAsks()
        {
            BT_INQUIRY_RESULTS found = Inquire(BT_INQUIRY_MODE.INQUIRY_RSSI);
            // All thirty peers arrive in file order in a single callback with inquiryComplete set.
            Assert.Equal((30u, 1u), (found.numDevices, found.inquiryComplete));
            BT_INQUIRY_RESULT phone = found.results[0];
            Assert.Equal(("Phone", "Casque d'écoute"), (phone.deviceName, found.results[1].deviceName));
            Assert.Equal(Address(PhoneAddress).address, phone.deviceAddress.address);
            // The class text 5A020C maps byte for byte, in order, onto deviceClass0 to
            // deviceClass2.
            Assert.Equal(new BT_DEVICE_CLASS { deviceClass0 = 0x5A, deviceClass1 = 0x02, deviceClass2 = 0x0C }, phone.deviceClass);
            // The phone's three UUIDs 1101, 1105 and 1106 become three SDP results, and the third
            // keeps 0x1106 as its UUID.
            Assert.Equal(3u, phone.servicesResult.numSDPResults);
            Assert.Equal(BT_SERVICE_TYPE.SERVICE_OBEXFileTransfer, phone.servicesResult.serviceResults[2].serviceType);
            Assert.Equal(0x1106, phone.servicesResult.serviceResults[2].serviceUUID);
            Assert.Equal(-58, phone.RSSI);
            // results[3] is the keyboard, listed with -40 in the file.
            Assert.Equal(-40, found.results[3].RSSI);
            // RSSI mode leaves the extended inquiry response all zeros, and standard mode reports
            // an RSSI of 0.
            Assert.Equal(new byte[EXTEDED_INQUIRY_RESPONSE_DATA_MAXIMUM_SIZE], phone.extendedInquiryResponseData.extendedInquiryResponseData);

            Assert.Equal(0, Inquire(BT_INQUIRY_MODE.INQUIRY_STANDARD).results[0].RSSI);

            found = Inquire(BT_INQUIRY_MODE.INQUIRY_EXTENDED);
            phone = found.results[0];
            Assert.Equal(-58, phone.RSSI);
            // Extended mode keeps the RSSI and fills the response with a length byte, the type
            // 0x09, the name and then a zero. For Phone the length is 1 + 5 = 6.
            Assert.Equal(new byte[] { 6, 0x09, (byte)'P', (byte)'h', (byte)'o', (byte)'n', (byte)'e', 0 }, phone.extendedInquiryResponseData.extendedInquiryResponseData[..8]);
            byte[] last = Encoding.ASCII.GetBytes("Greenhouse sensor 30 on the north bench");
            // The last generated name has 39 ASCII characters, giving a length byte of 40. The
            // slice of 39 + 3 = 42 bytes covers the length, the type, the name and the zero after
            // it.
            Assert.Equal(new byte[] { (byte)(last.Length + 1), 0x09 }.Concat(last).Append((byte)0), found.results[29].extendedInquiryResponseData.extendedInquiryResponseData[..(last.Length + 3)]);
        }

        [Fact]
        public void CancelledInquiryDeliversNothing()
        {
            BlockingCollection<BT_INQUIRY_RESULTS> delivered = new BlockingCollection<BT_INQUIRY_RESULTS>();
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_InquiryStart(BT_INQUIRY_MODE.INQUIRY_STANDARD, 4, (results, parameter) => delivered.Add(results), 0));
            // A second start while one is pending is refused. The cancel then succeeds and nothing
            // arrives within 400 ms, so a further cancel has nothing to stop.
            Assert.Equal(LRDBTERR.LRDBTERR_API_INQUIRY_START_FAILED, GARSAVEL_BT_InquiryStart(BT_INQUIRY_MODE.INQUIRY_STANDARD, 4, (results, parameter) => delivered.Add(results), 0));
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_InquiryCancel());
            Assert.False(delivered.TryTake(out _, TimeSpan.FromMilliseconds(400)));
            Assert.Equal(LRDBTERR.LRDBTERR_API_INQUIRY_CANCEL_FAILED, GARSAVEL_BT_InquiryCancel());
        }

        [Fact]
        public void RemoteNameIsRead()
        {
            string name = "";
            // The name comes from the peers line for a peer in range. An address with no peers
            // line fails.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetRemoteDeviceName(Address(PhoneAddress), ref name));
            Assert.Equal("Phone", name);
            Assert.Equal(LRDBTERR.LRDBTERR_API_GET_REMOTE_DEVICE_NAME_FAILED, GARSAVEL_BT_GetRemoteDeviceName(Address("00:00:00:00:00:01"), ref name));
        }

        [Fact]
        public void SdpSearchFindsThePeersServices()
        {
            BT_SERVICE_TYPE[] services = new BT_SERVICE_TYPE[BT_SDK_NUM_SERVICES];
            uint found = 0;
            // The phone's UUIDs come back as service types in file order, and the count is written
            // to found.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_SDP_ServiceSearch(Address(PhoneAddress), services, (uint)services.Length, ref found));
            Assert.Equal(3u, found);
            Assert.Equal(new[] { BT_SERVICE_TYPE.SERVICE_SerialPort, BT_SERVICE_TYPE.SERVICE_OBEXObjectPush, BT_SERVICE_TYPE.SERVICE_OBEXFileTransfer }, services[..3]);
        }

        [Fact]
        public void BondingByAddressDeliversThePeersRecord()
        {
            BlockingCollection<BT_BONDING_RESULT> delivered = new BlockingCollection<BT_BONDING_RESULT>();
            BT_ADDRESS headset = Address("A4:C1:38:5B:E2:A5");
            // The headset is bonded by address without a stored record. The result carries its
            // name from the file, class 24 04 04, one service, autoConnect 0 and a bondingResult
            // of 0.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_BondingStartBDADDR(headset, (result, parameter) => delivered.Add(result), 0));
            BT_BONDING_RESULT bonded = AwaitBonding(delivered);
            Assert.Equal("Casque d'écoute", bonded.btDevice.deviceName.TrimEnd('\0'));
            Assert.Equal(headset.address, bonded.btDevice.deviceAddress.address);
            Assert.Equal(new BT_DEVICE_CLASS { deviceClass0 = 0x24, deviceClass1 = 0x04, deviceClass2 = 0x04 }, bonded.btDevice.deviceClass);
            Assert.Equal((0u, 1u, 0u), (bonded.btDevice.autoConnect, bonded.btDevice.numServices, bonded.bondingResult));
            // Bonding the same address again is refused as already bonded.
            Assert.Equal(LRDBTERR.LRDBTERR_API_DEVICE_ALREADY_BONDED, GARSAVEL_BT_BondingStartBDADDR(headset, (result, parameter) => delivered.Add(result), 0));
        }

        [Fact]
        public void BondingByNameDecodesEveryField()
        {
            BT_DEVICE watch = Device("My Watch", "A4:C1:38:5B:E2:A6");
            GARSAVEL_BT_AddDevice(ref watch);
            try
            {
                BlockingCollection<BT_BONDING_RESULT> delivered = new BlockingCollection<BT_BONDING_RESULT>();
                // Bonding by the stored name delivers the peer's own name from the file, not the
                // stored name. autoConnect reads 1, matching the stored record, and the two
                // services come from UUIDs 1101 and 1105.
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_BondingStartDeviceName("My Watch", (result, parameter) => delivered.Add(result), 0));
                BT_BONDING_RESULT bonded = AwaitBonding(delivered);
                Assert.Equal("Watch", bonded.btDevice.deviceName.TrimEnd('\0'));
                Assert.Equal(watch.deviceAddress.address, bonded.btDevice.deviceAddress.address);
                Assert.Equal(new BT_DEVICE_CLASS { deviceClass0 = 0x00, deviceClass1 = 0x07, deviceClass2 = 0x04 }, bonded.btDevice.deviceClass);
                Assert.Equal((1u, 2u, 0u), (bonded.btDevice.autoConnect, bonded.btDevice.numServices, bonded.bondingResult));
            }
            finally
            {
                GARSAVEL_BT_DeleteDevice("My Watch");
            }
        }

        [Fact]
        public void PendingBondingIsCancelled()
        {
            BT_DEVICE printer = Device("Printer", "A4:C1:38:5B:E2:A8");
            GARSAVEL_BT_AddDevice(ref printer);
            try
            {
                BlockingCollection<BT_BONDING_RESULT> delivered = new BlockingCollection<BT_BONDING_RESULT>();
                // Bonding starts by address and is cancelled by the stored name for the same
                // address. Nothing is delivered within 400 ms, and a later cancel by address finds
                // nothing pending.
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_BondingStartBDADDR(printer.deviceAddress, (result, parameter) => delivered.Add(result), 0));
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_BondingCancelDeviceName("Printer"));
                Assert.False(delivered.TryTake(out _, TimeSpan.FromMilliseconds(400)));
                Assert.Equal(LRDBTERR.LRDBTERR_API_BONDING_CANCEL_FAILED, GARSAVEL_BT_BondingCancelBDADDR(printer.deviceAddress));
            }
            finally
            {
                GARSAVEL_BT_DeleteDevice("Printer");
            }
        }

        [Fact]
        public void ServiceConnectionIsReportedAndReadWhileUp()
        {
            BlockingCollection<BT_CONNECTION_STATUS> reported = new BlockingCollection<BT_CONNECTION_STATUS>();
            BT_DEVICE phone = Device("Téléphone", PhoneAddress);
            BT_SERVICE serial = Service("Série", BT_SERVICE_TYPE.SERVICE_SerialPort, 3);
            GARSAVEL_BT_AddDevice(ref phone);
            GARSAVEL_BT_AddRemoteService("Téléphone", ref serial);
            // The status callback is registered before connecting, so both the connect event and
            // the disconnect event reach the collection.
            Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_RegisterConnectionStatus((status, parameter) => reported.Add(status), 0));
            try
            {
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_ServiceConnect("Téléphone", "Série"));
                Assert.True(reported.TryTake(out BT_CONNECTION_STATUS up, Wait));
                Assert.Equal(("Série", BT_STATUS_CHANGE.CONNECTED_REMOTE_SERVICE), (up.serviceName, up.statusChange));
                // RSSI -58 comes from the phone's peers line, and isInitiatedConnection is 1 for
                // the one connected service.
                Assert.Equal(("Téléphone", -58, 1u, 1u), (up.status.deviceName, up.status.rssi, up.status.isConnected, up.status.numConnections));
                Assert.Equal(phone.deviceAddress.address, up.status.deviceAddress.address);
                Assert.Equal("Série", up.status.connectedService[0].TrimEnd('\0'));
                Assert.Equal(1u, up.status.isInitiatedConnection[0]);

                BT_REMOTE_DEVICE_STATUS remote = new BT_REMOTE_DEVICE_STATUS();
                // While the service is up, the same figures can be read on demand through remote
                // status and GetRSSI, and the local module reports connected.
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetRemoteDeviceStatus("Téléphone", ref remote));
                Assert.Equal(("Téléphone", -58, 1u, 1u), (remote.deviceName, remote.rssi, remote.isConnected, remote.numConnections));
                Assert.Equal(("Série", 1u), (remote.connectedService[0], remote.isInitiatedConnection[0]));
                int rssi = 0;
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetRSSI("Téléphone", ref rssi));
                Assert.Equal(-58, rssi);
                BT_LOCAL_DEVICE_STATUS local = new BT_LOCAL_DEVICE_STATUS();
                GARSAVEL_BT_GetLocalDeviceStatus(ref local);
                Assert.Equal(BT_MODULE_STATE.STATE_CONNECTED, local.moduleState);

                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_ServiceDisconnect("Téléphone", "Série"));
                Assert.True(reported.TryTake(out BT_CONNECTION_STATUS down, Wait));
                // The disconnect event clears isConnected, and a second disconnect is refused as
                // not connected.
                Assert.Equal(("Série", BT_STATUS_CHANGE.DISCONNECTED_REMOTE_SERVICE, 0u), (down.serviceName, down.statusChange, down.status.isConnected));
                Assert.Equal(LRDBTERR.LRDBTERR_API_SERVICE_NOT_CONNECTED, GARSAVEL_BT_ServiceDisconnect("Téléphone", "Série"));
            }
            finally
            {
                // The callback is deregistered and the device deleted even when an assertion
                // failed.
                GARSAVEL_BT_DeregisterConnectionStatus();
                GARSAVEL_BT_DeleteDevice("Téléphone");
            }
        }

        [Fact]
        public void RemoteStatusDecodesAllTenConnections()
        {
            string[] uuids = { "1101", "1102", "1104", "1105", "1106", "1107", "1108", "1109", "110A", "110B" };
            // The peers file is rewritten so the phone offers ten services, one for each
            // connection slot.
            WritePeers(PhoneAddress + ";Phone;5A020C;-58;" + string.Join(",", uuids) + ";phone");
            BT_DEVICE phone = Device("Phone", PhoneAddress);
            GARSAVEL_BT_AddDevice(ref phone);
            try
            {
                string[] names = new string[BT_SDK_NUM_CONNECTIONS];
                for (int i = 0; i < names.Length; i++)
                {
                    // Each name is 10 + 240 = 250 characters and each port is i + 1. The cast
                    // takes the UUID's hex value as the service type, just as the inquiry fact
                    // pairs 0x1106 with file transfer.
                    names[i] = $"Channel {i} " + new string('x', 240);
                    BT_SERVICE service = Service(names[i], (BT_SERVICE_TYPE)Convert.ToInt32(uuids[i], 16), (uint)i + 1);
                    GARSAVEL_BT_AddRemoteService("Phone", ref service);
                    Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_ServiceConnect("Phone", names[i]));
                }
                BT_REMOTE_DEVICE_STATUS status = new BT_REMOTE_DEVICE_STATUS();
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_GetRemoteDeviceStatus("Phone", ref status));
                Assert.Equal((uint)BT_SDK_NUM_CONNECTIONS, status.numConnections);
                // All ten long names come back whole and in connection order, and each is marked
                // as initiated.
                Assert.Equal(names, status.connectedService);
                Assert.Equal(Enumerable.Repeat(1u, BT_SDK_NUM_CONNECTIONS), status.isInitiatedConnection);
            }
            finally
            {
                GARSAVEL_BT_DeleteDevice("Phone");
            }
        }

        [Fact]
        public void BondingResultSurvivesACollectionBeforeItArrives()
        {
            BT_DEVICE keyboard = Device("Keyboard", "A4:C1:38:5B:E2:A7");
            GARSAVEL_BT_AddDevice(ref keyboard);
            try
            {
                BlockingCollection<BT_BONDING_RESULT> delivered = new BlockingCollection<BT_BONDING_RESULT>();
                Assert.Equal(LRDBTERR.LRDBTERR_SUCCESS, GARSAVEL_BT_BondingStartDeviceName("Keyboard", (result, parameter) => delivered.Add(result), 0));
                // Only the bonding call references the lambda. Forcing collections before the
                // result arrives checks that the delegate stays reachable until it is invoked.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                Assert.Equal("Keyboard", AwaitBonding(delivered).btDevice.deviceName.TrimEnd('\0'));
            }
            finally
            {
                GARSAVEL_BT_DeleteDevice("Keyboard");
            }
        }

        [Fact]
        public void FailedRemoteStatusLeavesTheCallersStatusAsItWas()
        {
            // A failed lookup leaves the seeded name and RSSI untouched.
            BT_REMOTE_DEVICE_STATUS status = new BT_REMOTE_DEVICE_STATUS { deviceName = "Kept", rssi = -1 };
            Assert.Equal(LRDBTERR.LRDBTERR_BT_CONF_DEVICE_NAME_INVALID, GARSAVEL_BT_GetRemoteDeviceStatus("Never Stored", ref status));
            Assert.Equal(("Kept", -1), (status.deviceName, status.rssi));
        }
    }
}
